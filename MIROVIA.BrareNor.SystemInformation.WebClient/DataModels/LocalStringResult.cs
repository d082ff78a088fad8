/*
 * Newtonsoft JSON shapes for the result field of the locale string API: a list of key and message
 * pairs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// システム情報のローカル文字結果
    /// </summary>
    public class LocalStringResult
    {
        /// <summary>
        /// ロケールメッセージリスト
        /// </summary>
        [JsonProperty("contents")]
        public List<I18nContent> Contents { get; set; }
    }

    /// <summary>
    /// One key and message pair; a key missing from the JSON leaves its property null.
    /// </summary>
    public class I18nContent
    {
        /// <summary>
        /// キー名
        /// </summary>
        [JsonProperty("propertiekey")]
        public string PropertieKey { get; set; }

        /// <summary>
        /// メッセージ部分
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
