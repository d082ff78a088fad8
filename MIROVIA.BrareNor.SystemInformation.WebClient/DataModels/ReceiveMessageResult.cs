/*
 * Newtonsoft JSON shapes for the result field of the message API: a list of messages, each with a
 * numeric id, a title, a body and an optional delivery window.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// メッセージ取得の結果
    /// </summary>
    public class ReceiveMessageResult
    {
        /// <summary>
        /// メッセージリスト
        /// </summary>
        [JsonProperty("messages")]
        public List<Message> Messages { get; set; }
    }

    /// <summary>
    /// StartDate and EndDate are nullable, so a JSON null or a missing field gives null rather than
    /// DateTime.MinValue; MessageId is a long, so ids beyond the int range still bind.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// メッセージの一意識別シーケンス
        /// </summary>
        [JsonProperty("messageid")]
        public long MessageId { get; set; }
        
        /// <summary>
        /// メッセージタイトル
        /// </summary>
        [JsonProperty("title")]
        public string MessageTitle { get; set; }

        /// <summary>
        /// メッセージ部分
        /// </summary>
        [JsonProperty("message")]
        public string MessageText { get; set; }

        /// <summary>
        /// メッセージ配信開始日時
        /// </summary>
        [JsonProperty("startdate")]
        public DateTime? StartDate { get; set; }

        /// <summary>
        /// メッセージ配信終了日時
        /// </summary>
        [JsonProperty("enddate")]
        public DateTime? EndDate { get; set; }
    }
}
