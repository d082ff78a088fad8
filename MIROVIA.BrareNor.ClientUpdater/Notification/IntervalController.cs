/*
 * Limits notifications per Sid using the repository's stored last-notify date. IsIntervalElapsed
 * checks whether enough calendar days have passed, and UpdateLastNotifyDateTime records a new
 * notification. Both methods log and swallow errors, and a failed check returns false.
 */
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using System;

using MIROVIA.BrareNor.ClientUpdater.Infrastructure.DB;

namespace MIROVIA.BrareNor.ClientUpdater.Notification
{
    internal static class IntervalController
    {
        private static readonly LastNotifyInfoRepository _lastNotifyInfoRepository = new LastNotifyInfoRepository();

        public static bool IsIntervalElapsed(string sid, int intervalDays)
        {
            var result = false;
            try
            {
                var lastNotifyDateTimeLocal = _lastNotifyInfoRepository.GetLastNotifyDate(sid);
                if (!lastNotifyDateTimeLocal.HasValue)
                {
                    // With no stored date, the interval counts as elapsed, so the first
                    // notification for a Sid always goes out.
                    return true;
                }

                var currentDateTimeLocal = DateTime.Now;
                // Only the dates are compared; the time of day is ignored. Example: with an
                // interval of 1, a last notification at 23:59 on the 10th counts as elapsed at
                // 00:00 on the 11th. An interval of 0 or less always passes.
                if (currentDateTimeLocal.Date - lastNotifyDateTimeLocal.Value.Date >= TimeSpan.FromDays(intervalDays))
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                LoggingService.GetInstance().PrintErrLog(e);
                result = false;
            }
            return result;
        }

        public static void UpdateLastNotifyDateTime(string sid)
        {
            try
            {
                _lastNotifyInfoRepository.Upsert(sid);
            }
            catch (Exception e)
            {
                LoggingService.GetInstance().PrintErrLog(e);
            }
        }
    }
}
