/*
 * Immutable outcome of a PC check or upload, where Kind tells how to read Status.
 */
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Structures
{
    /// <summary>
    /// パソコン情報結果
    /// </summary>
    public class PcInfoResult
    {
        /// <summary>
        /// Status holds a ProcessStatus value for ProgramDefined, an HTTP status code for
        /// HttpStatusCode, or the API's own Code for ApiStatusCode, as WebApiUtils.HandleResponse
        /// builds them; errorMessage may be null or empty.
        /// </summary>
        public PcInfoResult(bool isSuccess, StatusKbn kind, int status, string errorMessage)
        {
            IsSuccess = isSuccess;
            Kind = kind;
            Status = status;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// <para>成功可否</para>
        /// <para>true:成功 / false:失敗</para>
        /// </summary>
        public bool IsSuccess { get; private set; }

        /// <summary>
        /// ステータスコードの種別
        /// </summary>
        public StatusKbn Kind { get; private set; }

        /// <summary>
        /// ステータスコード
        /// </summary>
        public int Status { get; private set; }

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string ErrorMessage { get; private set; }
    }
}
