namespace MIROVIA.BrareNor.ClientUpdater.Notifier.Common
{
    /// <summary>
    /// Constantsクラス
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// プロセス引数のデフォルトの最小/最大数
        /// </summary>
        internal const int MIN_CMD_LENGTH = 6;
        /// <summary>
        /// These counts do not include the launch key in args[0]. Three name-and-value pairs make
        /// 6, and the optional /res flag makes 7.
        /// </summary>
        internal const int MAX_CMD_LENGTH = 7;

        /// <summary>
        /// トースト通知の引数、応答を必須とするキー
        /// </summary>
        internal const string REQ_RESPONSE_KEY = "IsRequireResponse";

        /// <summary>
        /// トースト用のグループ、タグ
        /// </summary>
        internal const string BULK_GROUP = "MIROVIA.BrareNor.ClientUpdater";
        /// <summary>
        /// HandleToastActivation removes the clicked notice by these same values.
        /// </summary>
        internal const string BULK_TAG = "UpdaterNotification";
    }
}
