/*
 * Turns web API responses into PcInfoResult values and logs failed calls. HandleResponse sorts a
 * response into one of four cases in a fixed order and builds the matching result. It calls
 * WriteLogHttpRequestError for every case except full success.
 */
using System.Net;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Structures;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Utils
{
    /// <summary>
    /// Web API用ユーティリティクラス
    /// </summary>
    internal static class WebApiUtils
    {

        /// <summary>
        /// APIの返却結果をハンドリングする
        /// </summary>
        /// <param name="webApiResponse">IWebApiレスポンス</param>
        internal static PcInfoResult HandleResponse(IWebApiResponse webApiResponse)
        {
            var status = ApiResponseStatus.Unknown;
            // Returned unchanged only when HTTP succeeded and the API Code is 0; every other path
            // replaces it.
            var result = new PcInfoResult(true, StatusKbn.ProgramDefined, (int)ProcessStatus.Success, null);
            // Order matters: a missing response is Unknown, a failed execution is checked before
            // the status code, and only a successful HTTP status reaches Success.
            if (webApiResponse.HttpResponse == null) { status = ApiResponseStatus.Unknown; }
            else if (!webApiResponse.HttpResponse.IsSuccess) { status = ApiResponseStatus.ExecutionFailed; }
            else if (!webApiResponse.HttpResponse.IsSuccessStatusCode) { status = ApiResponseStatus.HttpError; }
            else { status = ApiResponseStatus.Success; }

            switch (status)
            {
                case ApiResponseStatus.Success:
                    // HTTP succeeded but the API reported an error, so Status carries the API Code
                    // with Kind ApiStatusCode.
                    if (webApiResponse.Code != 0)
                    {
                        status = ApiResponseStatus.ApiError;
                        result = new PcInfoResult(false, StatusKbn.ApiStatusCode, webApiResponse.Code, webApiResponse.ErrMsg);
                    }

                    break;
                case ApiResponseStatus.ExecutionFailed:
                    // RetryError means the request could not be executed at all. RetryException is
                    // read without a null check here.
                    result = new PcInfoResult(false, StatusKbn.ProgramDefined, (int)ProcessStatus.RetryError, webApiResponse.HttpResponse.RetryException.Message);
                    break;
                case ApiResponseStatus.HttpError:
                    var msg = webApiResponse.HttpResponse.ReasonPhrase;
                    // For a 500 that carries an API error message, the API details replace the
                    // reason phrase; e.g. Code 12 with ErrMsg "x" gives "Code:12 Message：x", still
                    // with Status 500.
                    if (webApiResponse.HttpResponse.StatusCode == HttpStatusCode.InternalServerError && !string.IsNullOrWhiteSpace(webApiResponse.ErrMsg))
                    {
                        msg = string.Format("Code:{0} Message：{1}", webApiResponse.Code, webApiResponse.ErrMsg);
                    }

                    result = new PcInfoResult(false, StatusKbn.HttpStatusCode, (int)webApiResponse.HttpResponse.StatusCode, msg);
                    break;
                case ApiResponseStatus.Unknown:
                    // OtherException is returned when there is no HTTP response object at all.
                    result = new PcInfoResult(false, StatusKbn.ProgramDefined, (int)ProcessStatus.OtherException, "");
                    break;
            }
            // Status was set to ApiError above, so a nonzero API Code is logged as well.
            if (status != ApiResponseStatus.Success)
            {
                WriteLogHttpRequestError(webApiResponse);
            }
            return result;
        }

        /// <summary>
        /// Http通信のエラーの場合の情報をログへ出力する
        /// </summary>
        /// <param name="webApiResponse">IWebApiレスポンス</param>
        internal static void WriteLogHttpRequestError(IWebApiResponse webApiResponse)
        {
            var logger = LoggingService.GetInstance();

            var logMessage = "Http Request Error.";

            // With no response the status and reason fields are written empty, e.g. "Http Request
            // Error. HttpStatusCode： Reason： Code：0 ErrMsg：" when Code is 0 and ErrMsg is empty.
            if (webApiResponse.HttpResponse != null)
            {
                logMessage += string.Format(" HttpStatusCode：{0} Reason：{1}", (int)webApiResponse.HttpResponse.StatusCode, webApiResponse.HttpResponse.ReasonPhrase);
            }
            else
            {
                logMessage += " HttpStatusCode： Reason：";
            }

            logMessage += string.Format(" Code：{0} ErrMsg：{1}", webApiResponse.Code, webApiResponse.ErrMsg);

            // The retry exception, when present, is passed to the logger together with the
            // message.
            if (webApiResponse.HttpResponse != null && webApiResponse.HttpResponse.RetryException != null)
            {
                logger.PrintErrLog(logMessage, webApiResponse.HttpResponse.RetryException);
            }
            else
            {
                logger.PrintErrLog(logMessage);
            }
        }
    }
}
