/*
 * Web API helpers. One logs a failed HTTP request with its status code, reason and any retry
 * exception. The other builds the API root URL from the AuthLib settings.
 */
using DeskTopTimerecorder.Entity.Dto;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi.Dto;
using DeskTopTimerecorder.Entity;
using AuthLib;

namespace MIROVIA.BrareNor.ClientUpdater.Utils
{
    internal static class WebApiUtils
    {
        public static void WriteLogHttpRequestError(IWebApiResponse webApiResponse)
        {
            var logger = LoggingService.GetInstance();
            var message = "Http Request Error.";
            if (webApiResponse.HttpResponse != null)
            {
                // Status code and reason are added only when a response object exists. The retry
                // exception is logged with the message when one is present.
                message += string.Format(" HttpStatusCode：{0} Reason：{1}", (int)webApiResponse.HttpResponse.StatusCode, webApiResponse.HttpResponse.ReasonPhrase);
            }
            if (webApiResponse.HttpResponse != null && webApiResponse.HttpResponse.RetryException != null)
            {
                logger.PrintErrLog(message, webApiResponse.HttpResponse.RetryException);
            }
            else
            {
                logger.PrintErrLog(message);
            }
        }

        public static string GetRootUrl()
        {
            SettingDTO setting = AuthLib.Settings.getConfig(true);

            return string.Format("{0}://{1}{2}", (string.IsNullOrEmpty(setting.Scheme)) ? "https" : setting.Scheme, setting.Host, setting.Directory);
        }
    }
}
