/*
 * Client for the locale string endpoint, which returns message and license wording as key and
 * content pairs. GetI18nMessagesAndLicensesAsync posts the parameter through SendRequestAsync and
 * maps the returned JSON text onto a LocaleStringResponse.
 */
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.SystemInformation.WebClient
{
    /// <summary>
    /// メッセージおよびライセンスの文言取得と
    /// やり取りする機能を提供するクラス
    /// </summary>
    public class LocaleStringService : WebApiBase
    {
        /// <summary>
        /// メッセージおよびライセンスの文言取得API
        /// </summary>
        private const string PAGE_ID_GET_LOCALE_STRING= "/user/asset_get_locale_string_list";

        /// <summary>
        /// インスタンスのリファレンスで初期化するコンストラクタ
        /// </summary>
        /// <param name="baseUrl">ベースとなるURL</param>
        public LocaleStringService(string baseUrl) : this(baseUrl, null) { }

        /// <summary>
        /// インスタンスのリファレンスで初期化するコンストラクタ
        /// </summary>
        /// <param name="baseUrl">ベースとなるURL</param>
        /// <param name="proxy">プロキシ</param>
        public LocaleStringService(string baseUrl, IWebProxy proxy) : base(baseUrl, proxy) { }

        /// <summary>
        /// メッセージおよびライセンスの文言取得APIの応答結果を取得する機能を提供する非同期メソッド(Web API)
        /// </summary>
        /// <param name="param">パラメータ</param>
        /// <returns>メッセージおよびライセンスの文言取得API応答結果</returns>
        /// <exception cref="System.ArgumentNullException">param 引数が null の場合、スローされます。</exception>
        public async Task<LocaleStringResponse>
            GetI18nMessagesAndLicensesAsync(LocaleStringParameter param)
        {
            if (param == null)
            {
                throw new ArgumentNullException(nameof(param));
            }
            // Uuid and Sid are serialized under the keys uuid and sid, together with cv, qc and
            // userid; SendRequestAsync overwrites qc on each attempt.
            var response = await SendRequestAsync<LocaleStringParameter>
                (param, PAGE_ID_GET_LOCALE_STRING);

            var result = new LocaleStringResponse();
            // This is skipped when a retry exception was recorded or the text is blank, as after a
            // non-success HTTP status. Result then stays null, so check it before reading
            // Contents.
            if ((response.IsSuccess) && !string.IsNullOrWhiteSpace(response.Result))
            {
                // JSON形式の文殊字列をオブジェクトに変更する
                var resultTemp = JsonConvert.DeserializeObject<LocaleStringResponse>(response.Result);

                result.Code = resultTemp.Code;
                result.ErrMsg = resultTemp.ErrMsg;
                result.Result = resultTemp.Result;
            }
            // This is attached whether or not the JSON was parsed.
            result.HttpResponse = response;

            return result;
        }
    }
}
