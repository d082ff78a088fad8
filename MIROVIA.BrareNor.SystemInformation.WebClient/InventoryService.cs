/*
 * Client for two asset endpoints: device check and registration, and inventory update. Each method
 * checks its parameter, passes it to SendRequestAsync with the page id of its endpoint, and maps
 * the decrypted JSON text onto a typed response. The transport result is always attached as
 * HttpResponse. The JSON fields are filled only when no retry exception was recorded and the text
 * is not blank.
 */
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.SystemInformation.WebClient
{
    /// <summary>
    /// 資産情報に関してWeb APIとやり取りする機能を提供するクラス
    /// </summary>
    public class InventoryService : WebApiBase
    {
        /// <summary>
        /// デバイスチェックおよび登録API
        /// </summary>
        private const string PAGE_ID_CHECK_AND_REGISTER = "/user/asset_pc_check_and_register";

        /// <summary>
        /// 資産情報更新API
        /// </summary>
        private const string PAGE_ID_UPDATE_INVENTORY = "/user/asset_pc_data_update";

        /// <summary>
        /// インスタンスのリファレンスで初期化するコンストラクタ
        /// </summary>
        /// <param name="baseUrl">ベースとなるURL</param>
        public InventoryService(string baseUrl) : this(baseUrl, null) { }

        /// <summary>
        /// インスタンスのリファレンスで初期化するコンストラクタ
        /// </summary>
        /// <param name="baseUrl">ベースとなるURL</param>
        /// <param name="proxy">プロキシ</param>
        public InventoryService(string baseUrl, IWebProxy proxy) : base(baseUrl, proxy) { }

        /// <summary>
        /// デバイスチェックおよび登録APIの応答結果を取得する機能を提供する非同期メソッド(Web API)
        /// </summary>
        /// <param name="param">パラメータ</param>
        /// <returns>デバイスチェックおよび登録API応答結果</returns>
        /// <exception cref="System.ArgumentNullException">param 引数が null の場合、スローされます。</exception>
        public async Task<TargetCheckAndRegistrationResponse>
            TargetCheckAndRegistrationAsync(TargetCheckAndRegistrationParameter param)
        {
            // A null parameter fails here, before any logging or HTTP work.
            if (param == null)
            {
                throw new ArgumentNullException(nameof(param));
            }
            // The page id travels as the pid query value, as in
            // ?pid=/user/asset_pc_check_and_register.
            var response = await SendRequestAsync<TargetCheckAndRegistrationParameter>
                (param, PAGE_ID_CHECK_AND_REGISTER);

            var result = new TargetCheckAndRegistrationResponse();
            // A non-success HTTP status gives empty text. For an HTTP 500 this branch is skipped,
            // Code stays 0, and ErrMsg and Result stay null, so callers must read
            // HttpResponse.StatusCode.
            if ((response.IsSuccess) && !string.IsNullOrWhiteSpace(response.Result))
            {
                // JSON形式の文殊字列をオブジェクトに変更する
                var resultTemp = JsonConvert.DeserializeObject<TargetCheckAndRegistrationResponse>(response.Result);

                // Only the three JSON fields are copied; HttpResponse is JsonIgnore, so
                // deserialization never fills it.
                result.Code = resultTemp.Code;
                result.ErrMsg = resultTemp.ErrMsg;
                result.Result = resultTemp.Result;
            }
            // This is set on every path, so callers can always check the status, the reason phrase
            // and RetryException.
            result.HttpResponse = response;

            return result;
        }

        /// <summary>
        /// 資産情報更新APIの応答結果を取得する機能を提供する非同期メソッド(Web API)
        /// </summary>
        /// <param name="param">パラメータリクエスト</param>
        /// <returns>資産情報更新API応答結果</returns>
        /// <exception cref="System.ArgumentNullException">param 引数が null の場合、スローされます。</exception>
        public async Task<InventoryUpdateResponse>
            SendInventoryAsync(InventoryUpdateParameter param)
        {
            if (param == null)
            {
                throw new ArgumentNullException(nameof(param));
            }
            // The transport path is the same as for the registration call; only the page id
            // differs.
            var response = await SendRequestAsync<InventoryUpdateParameter>
                (param, PAGE_ID_UPDATE_INVENTORY);

            var result = new InventoryUpdateResponse();
            if ((response.IsSuccess) && !string.IsNullOrWhiteSpace(response.Result))
            {
                // JSON形式の文殊字列をオブジェクトに変更する
                var resultTemp = JsonConvert.DeserializeObject<InventoryUpdateResponse>(response.Result);

                result.Code = resultTemp.Code;
                result.ErrMsg = resultTemp.ErrMsg;
                // Result is typed object, so Newtonsoft stores the JSON result as a JToken such as
                // a JObject, or as a primitive, and callers must cast or convert it.
                result.Result = resultTemp.Result;
            }
            result.HttpResponse = response;

            return result;
        }
    }
}
