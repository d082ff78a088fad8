namespace MIROVIA.BrareNor.SystemInformation.Windows.Enum
{
    /// <summary>
    /// 情報取得モード
    /// </summary>
    public enum CollectMode
    {
        /// <summary>SystemInfo情報取得モード</summary>
        SystemBaseOnly,
        /// <summary>もろもろ情報取得モード</summary>
        All
    }
}
