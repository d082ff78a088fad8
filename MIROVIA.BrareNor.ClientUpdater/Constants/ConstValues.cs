/*
 * Holds a constant default notification interval of seven days.
 */
namespace MIROVIA.BrareNor.ClientUpdater.Constants
{
    internal class ConstValues
    {
        /// <summary>
        /// デフォルトの通知間隔（日数）
        /// </summary>
        public const int NOTIFY_INTERVAL_DAYS_DEFAULT = 7;
    }
}
