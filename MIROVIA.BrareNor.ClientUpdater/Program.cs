/*
 * Hosts ClientUpdaterService as a Windows service through Topshelf. It forwards start, stop and
 * session-change callbacks to the service and runs it as LocalSystem. The service name and display
 * name both come from the assembly name. The description joins the assembly's product and
 * description attributes, and restart-on-failure recovery is configured.
 */
using MIROVIA.BrareNor.ClientUpdater.Core;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using System.Reflection;
using Topshelf;

namespace MIROVIA.BrareNor.ClientUpdater
{
    static class Program
    {
        static void Main(string[] args)
        {
            // This is set before HostFactory.Run, so all logging from the service goes to a file
            // named after the assembly.
            LoggingService.FileName = Assembly.GetExecutingAssembly().GetName().Name;

            HostFactory.Run(x =>
            {
                x.AfterInstall(settings =>
                {
                });
                x.AfterUninstall(() => { });
                x.Service<ClientUpdaterService>(s =>
                {
                    s.ConstructUsing(name => new ClientUpdaterService());
                    s.WhenStarted((tc, hostControl) => tc.Start(hostControl));
                    s.WhenStopped((tc, hostControl) => tc.Stop(hostControl));
                    // These callbacks only arrive because EnableSessionChanged is called below.
                    s.WhenSessionChanged((tc, hostControl, arguments) =>
                    {
                        tc.SessionChanged(hostControl, arguments);
                    });
                });

                //管理者責任で実行する
                x.RunAsLocalSystem();

                //セッションイベントを有効にする
                x.EnableSessionChanged();

                //シャットダウンイベント　を有効にする
                x.EnableShutdown();

                var assembly = Assembly.GetExecutingAssembly();
                // Indexing [0] requires both attributes to be present on the assembly. If either
                // is missing, this throws while the service is being configured.
                var product = ((AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product;
                var description = ((AssemblyDescriptionAttribute)assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description;
                var serviceDesc = string.Format("{0} {1}", product, description);
                var name = assembly.GetName().Name;

                x.SetDescription(serviceDesc);  //サービスの説明
                x.SetDisplayName(name);         //サービス名(表示名)
                x.SetServiceName(name);         //サービス名

                x.EnableServiceRecovery(rc =>
                {
                    rc.RestartService(1);   //1回目のサービス不正終了時 1分後に、サービスを再起動する
                    rc.RestartService(1);   //2回目のサービス不正終了時 1分後に、サービスを再起動する
                    rc.SetResetPeriod(1);   //回数をリセットする期間を日数で指定
                });
            });
        }

    }
}
