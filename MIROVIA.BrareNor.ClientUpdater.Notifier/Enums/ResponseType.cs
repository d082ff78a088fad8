namespace MIROVIA.BrareNor.ClientUpdater.Notifier.Enums
{
    /// <summary>
    /// ResponseType列挙
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// 応答を必須としない
        /// </summary>
        NotRequired,

        /// <summary>
        /// 応答を必須とする
        /// </summary>
        Required
    }
}
