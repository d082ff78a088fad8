namespace MIROVIA.BrareNor.SystemInformation.Common.Enum
{
    /// <summary>
    /// パッチ種別
    /// </summary>
    public enum PatchType
    {
        /// <summary>
        /// WUA(Windows Update Agent) 用のパッチ情報
        /// </summary>
        Patch = 0,

        /// <summary>
        /// 未適用パッチ用のパッチ情報
        /// </summary>
        UnPatch = 1,

        /// <summary>
        /// WMI用のパッチ情報
        /// </summary>
        WmiPatch = 2
    }
}
