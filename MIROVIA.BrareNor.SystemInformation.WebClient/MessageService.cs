/*
 * Client for the message retrieval endpoint. GetMessagesAsync posts the parameter through
 * SendRequestAsync and maps the decrypted JSON text onto a ReceiveMessageRespose, whose Result
 * lists the messages.
 */
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading.Tasks;

namespace MIROVIA.BrareNor.SystemInformation.WebClient
{
    /// <summary>
    /// メッセージに関してWeb APIとやり取りする機能を提供するクラス
    /// </summary>
    public class MessageService : WebApiBase
    {
        /// <summary>
        /// メッセージ取得API
        /// </summary>
        private const string PAGE_ID_GET_MSG = "/user/asset_message_retrieve";

        /// <summary>
        /// インスタンスのリファレンスで初期化するコンストラクタ
        /// </summary>
        /// <param name="baseUrl">ベースとなるURL</param>
        public MessageService(string baseUrl) : this(baseUrl, null) { }

        /// <summary>
        /// インスタンスのリファレンスで初期化するコンストラクタ
        /// </summary>
        /// <param name="baseUrl">ベースとなるURL</param>
        /// <param name="proxy">プロキシ</param>
        public MessageService(string baseUrl, IWebProxy proxy) : base(baseUrl, proxy) { }

        /// <summary>
        /// メッセージ取得APIの応答結果を取得する機能を提供する非同期メソッド(Web API)
        /// </summary>
        /// <param name="param">パラメータリクエスト</param>
        /// <returns>通知メッセージ取得API応答結果</returns>
        /// <exception cref="System.ArgumentNullException">param 引数が null の場合、スローされます。</exception>
        public async Task<ReceiveMessageRespose>
            GetMessagesAsync(ReceiveMessageParameter param)
        {
            if (param == null)
            {
                throw new ArgumentNullException(nameof(param));
            }
            // The request carries the client version, attempt count, user id, uuid and session id
            // under the keys cv, qc, userid, uuid and sid.
            var response = await SendRequestAsync<ReceiveMessageParameter>
                (param, PAGE_ID_GET_MSG);

            var result = new ReceiveMessageRespose();
            // The text is deserialized only when no retry exception was recorded and it is not
            // blank; otherwise Code is 0 and Result is null.
            if ((response.IsSuccess) && !string.IsNullOrWhiteSpace(response.Result))
            {
                // JSON形式の文殊字列をオブジェクトに変更する
                var resultTemp = JsonConvert.DeserializeObject<ReceiveMessageRespose>(response.Result);

                result.Code = resultTemp.Code;
                result.ErrMsg = resultTemp.ErrMsg;
                // Result.Messages can itself be null if the JSON result has no messages field.
                result.Result = resultTemp.Result;
            }
            // The raw transport outcome is kept even when the body was not parsed.
            result.HttpResponse = response;

            return result;
        }
    }
}
