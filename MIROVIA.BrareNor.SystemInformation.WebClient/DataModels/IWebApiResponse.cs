namespace MIROVIA.BrareNor.SystemInformation.WebClient.DataModels
{
    /// <summary>
    /// 応答結果の基盤インタフェースで定義する必須プロパティ
    /// </summary>
    public interface IWebApiResponse
    {
        /// <summary>
        /// レスポンス情報
        /// </summary>
        HttpResponse HttpResponse { get; set; }

        /// <summary>
        /// Web APIのレスポンスcode
        /// </summary>
        int Code { get; set; }

        /// <summary>
        /// Web API結果の詳細
        /// </summary>
        string ErrMsg { get; set; }
    }
}
