/*
 * Shows notifications by launching a separate notify app through UserSessionProcess.Launch. Each
 * public method picks localized header and message keys, logs what it sends and hands off to
 * SendNotification. SendNotification builds a quoted command line from the config-provided app
 * name and launch key. Only the update-available notification adds the /res flag that asks for a
 * response.
 */
using MIROVIA.BrareNor.ClientUpdater.Utils;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using Microsoft.Toolkit.Uwp.Notifications;
using System.IO;
using System.Reflection;

namespace MIROVIA.BrareNor.ClientUpdater.Notification
{
    internal static class NotificationManager
    {
        /// <summary>
        /// The notify app is looked up in the same directory as the running assembly.
        /// </summary>
        private static readonly string _basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        internal static void SendUpdateAvailableNotification()
        {
            var header = LocalString.GetString("01001");
            var message = LocalString.GetString("02001");
            LoggingService.GetInstance().PrintInfoLog("Send notification : New update available.");
            SendNotification(header, message, ToastDuration.Long, true);
        }

        internal static void SendUpdateCheckErrorNotification()
        {
            var header = LocalString.GetString("01001");
            var message = LocalString.GetString("02002");
            LoggingService.GetInstance().PrintInfoLog("Send notification : Update check error.");
            SendNotification(header, message, ToastDuration.Long);
        }

        internal static void SendUpdateSuccessNotification()
        {
            var header = LocalString.GetString("01002");
            var message = LocalString.GetString("02003");
            LoggingService.GetInstance().PrintInfoLog("Send notification : Update successful.");
            SendNotification(header, message, ToastDuration.Long);
        }

        internal static void SendUpdateErrorNotification()
        {
            var header = LocalString.GetString("01003");
            var message = LocalString.GetString("02004");
            LoggingService.GetInstance().PrintInfoLog("Send notification : Update error.");
            SendNotification(header, message, ToastDuration.Long);
        }

        private static void SendNotification(string header, string message, ToastDuration duration, bool requireResponse = false)
        {
            string notifyAppPath = Path.Combine(_basePath, AppCommonConfig.GetValue("NOTIFY_APP_NAME"));

            string notifyAppLaunchKey = AppCommonConfig.GetValue("NOTIFY_APP_LAUNCH_KEY");

            // The result has this form: "<app path>" "<launch key>" /header "<header>" /msg
            // "<message>" /dur N. N is the integer value of the ToastDuration argument.
            string argument = $"\"{notifyAppPath}\" \"{notifyAppLaunchKey}\" " +
                $"/header \"{header}\" " +
                $"/msg \"{message}\" " +
                $"/dur {(int)duration}";

            if (requireResponse)
            {
                argument += " /res";
            }

            LoggingService.GetInstance().PrintDebugLog("Notify app launch command : " + argument);
            // The whole command line, starting with the quoted app path, is passed as one string.
            UserSessionProcess.Launch(argument);
        }
    }
}
