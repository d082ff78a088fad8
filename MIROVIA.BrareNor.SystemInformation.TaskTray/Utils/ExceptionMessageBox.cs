/*
 * Turns an exception, an optional leading message and one level of inner exception into one text,
 * writes it to the error log, then shows it in an error dialog.
 */
using System;
using System.Text;
using System.Windows;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using Microsoft.Win32;

namespace MIROVIA.BrareNor.SystemInformation.TaskTray.Utils
{
    public static class ExceptionMessageBox
    {
        public static void Show(Exception ex, Window current = null, string additionalMessage = null)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(additionalMessage))
            {
                sb.AppendLine(additionalMessage);
            }
            sb.AppendLine(ex.Message);
            sb.AppendLine(ex.StackTrace);
            // Only the direct inner exception is added; deeper nesting is not walked.
            if (ex.InnerException != null)
            {
                sb.AppendLine("-----------------------------------");
                sb.AppendLine(ex.InnerException.Message);
                sb.AppendLine(ex.InnerException.StackTrace);
            }
            LoggingService.GetInstance().PrintErrLog(sb.ToString());
            // With a window the dialog is owned by it; otherwise it is shown unowned, captioned
            // from the loaded language resources.
            if (current != null)
            {
                MessageBox.Show(current, sb.ToString(), ResourceService.GetResource("MSGBOX_CAPTION_ERR"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                MessageBox.Show(sb.ToString(), ResourceService.GetResource("MSGBOX_CAPTION_ERR"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }

        }
    }
}
