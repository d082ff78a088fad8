/*
 * Entry point of the Windows service, hosted with Topshelf. Main first names the log file after
 * the assembly and sets LiteDB mapping rules for InfoMessage. It then hands control to
 * HostFactory.Run, which hosts DataHubService and routes start, stop and session-change
 * notifications to it. Install and uninstall hooks record the install state in the system settings
 * store. The service name, description and recovery policy come from the assembly's own metadata.
 */
using DeskTopTimerecorder.Control;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.DbAccess;
using MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity;
using MIROVIA.BrareNor.SystemInformation.DbAccess.Mapper;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Core;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Models;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using Topshelf;
using Topshelf.Runtime;

namespace MIROVIA.BrareNor.SystemInformation.Service.DataHub
{
    class Program
    {
        /// <summary>
        /// エントリポイント
        /// </summary>
        /// <param name="args">引数配列</param>
        static void Main(string[] args)
        {
            #region ロガーの設定
            // サービスの名前をファイル名に指定
            LoggingService.FileName = Assembly.GetExecutingAssembly().GetName().Name;
            #endregion

            #region Liteページに値を格納する時に空白の削除のフラグを設定する。
            // Liteページに値を格納する時に空白の削除のフラグを設定する。
            // （例）string型のプロパティ　Message　に値「""」とあったとき空白を削除はせずに格納する。
            BsonUtils.TrimWhitespace(false);
            #endregion

            #region LiteDBでのDBでのテーブルを作成するときに値を切る基準
            // InfoMessageテーブルを作る時に、カラムのOldHiddenについて格納せずに作成する。
            BsonUtils.IgnoreColumn<InfoMessage>(x => x.OldHidden);
            // InfoMessageテーブルを作る時に、カラムのIsSelectedについて格納せずに作成する。
            BsonUtils.IgnoreColumn<InfoMessage>(x => x.IsSelected);
            #endregion
            // HostFactory.Run does not return until the host stops, so all configuration must be
            // done inside this callback.
            HostFactory.Run(x =>
            {
                // .NET Frameworkのサービスから.NETで作ったサービスを呼び出す為にグローバルに.net frameworkでのサービスで動くようにする。
                ServicePointManager.SecurityProtocol = NetworkController.SecurityProtocolType;

                #region サービスのインストール後に実行する処理
                // サービスのインストール後に実行する処理の宣言
                x.AfterInstall(settings =>
                {
                    // システム情報のインストール状態を開始に設定する。
                    var systemSetting = new SystemSettingModel();
                    // Written through SystemSettingModel under the key InstallState, using the
                    // enum name as the stored string.
                    systemSetting.Upsert("InstallState", InstallState.Beginning.ToString());
                });
                #endregion

                #region サービスのアンインストール後に実行する処理
                // サービスのアンインストール後に実行する処理の宣言
                x.AfterUninstall(() =>
                {
                    // システム情報のインストール状態を終了に設定する。
                    var systemSetting = new SystemSettingModel();
                    // The same key is overwritten with End, so the store reflects only the latest
                    // install or uninstall.
                    systemSetting.Upsert("InstallState", InstallState.End.ToString());
                });
                #endregion

                #region サービスの設定
                // サービスの設定
                x.Service<DataHubService>(s =>
                {
                    // サービスのコンストラクタを生成し登録する。
                    s.ConstructUsing(name => new DataHubService());

                    // サービスを開始時の処理を登録する。
                    s.WhenStarted((tc, hostControl) => tc.Start(hostControl));

                    // サービスを終了時の処理を登録する。
                    s.WhenStopped((tc, hostControl) => tc.Stop(hostControl));

                    // サービス中に発生したSEssionマネージャーのイベントを受け取るの登録する。
                    s.WhenSessionChanged((tc, hostControl, arguments) => tc.SessionChanged(hostControl, arguments));
                });
                #endregion サービスのインストール情報の設定
                var assembly = Assembly.GetExecutingAssembly();

                // Both lookups index [0], so the assembly must carry AssemblyProduct and
                // AssemblyDescription attributes or Main throws while configuring.
                var productName = ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product;
                var description = ((AssemblyDescriptionAttribute)assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description;
                var serviceDescription = string.Format("{0} {1}", productName, description);
                // The assembly name serves as both display name and service name, and it also
                // matches the log file name set at the start of Main.
                var serviceDisplayName = assembly.GetName().Name;
                x.RunAsLocalSystem();           // LocalSystem権限で動作させる

                // Needed for WhenSessionChanged above to receive logon, logoff and similar session
                // events.
                x.EnableSessionChanged();       // ユーザー変更イベントを受ける

                x.EnableShutdown();             // シャットダウン通知を受ける

                x.SetDescription(serviceDescription);      // サービスの説明をイベントビューワーに設定

                x.SetDisplayName(serviceDisplayName);      // 表示名を設定

                x.SetServiceName(serviceDisplayName);      // サービス名を設定

                x.EnableServiceRecovery(rc => {         // サービスに障害が発生した場合は、サービスを再起動する。

                    rc.RestartService(1);               // 1 分後にサービスを再起動

                    rc.RestartService(1);               // 次回の復旧でも同様再起動

                    // Topshelf takes this reset period for the failure count in days.
                    rc.SetResetPeriod(1);               // 待受時間を設定
                });
            });
        }
    }
}
