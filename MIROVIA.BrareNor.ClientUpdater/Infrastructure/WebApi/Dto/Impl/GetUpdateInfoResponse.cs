using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using Newtonsoft.Json;

namespace MIROVIA.BrareNor.ClientUpdater.Infrastructure.WebApi.Dto.Impl
{
    /// <summary>
    /// アップデート情報取得APIのレスポンス
    /// </summary>
    public class GetUpdateInfoResponse : IWebApiResponse
    {
        /// <summary>
        /// HTTPレスポンス
        /// </summary>
        [JsonIgnore]
        public HttpResponse HttpResponse { get; set; }

        /// <summary>
        /// アップデート情報取得結果
        /// </summary>
        public UpdateInfo UpdateInfo { get; set; }
    }
}
