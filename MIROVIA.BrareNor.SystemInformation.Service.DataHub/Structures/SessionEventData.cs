using AuthMgr.Entity.Dto;
using System.Security.Principal;
using Topshelf;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub.Structures
{
    /// <summary>
    /// セッションイベントデータ
    /// </summary>
    public class SessionEventData
    {
        /// <summary>
        /// ログオンユーザー
        /// </summary>
        public WindowsIdentity WindowsUser { get; set; }

        /// <summary>
        /// ユーザー情報
        /// </summary>
        public UserDTO UserInfo { get; set; }

        /// <summary>
        /// 処理日
        /// </summary>
        public System.DateTime ProcessingDate { get; set; }

        /// <summary>
        /// 発生したイベント名
        /// </summary>
        public SessionChangeReasonCode Event { get; set; }
    }
}
