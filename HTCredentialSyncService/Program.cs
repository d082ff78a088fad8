/*
 * Hosts CredentialSyncService as a Windows service through Topshelf, calling its Start and Stop
 * when the service starts and stops.
 */
using Topshelf;
using DeskTopTimerecorder.Control;

namespace HTCredentialSyncService
{
    internal class Program
    {
        static void Main(string[] args)
        {
            HostFactory.Run(x =>
            {
                // 通信プロトコル 指定
                System.Net.ServicePointManager.SecurityProtocol = NetworkController.SecurityProtocolType;
                x.Service<CredentialSyncService>(s =>
                {
                    s.ConstructUsing(name => new CredentialSyncService());
                    s.WhenStarted(tc => tc.Start());
                    s.WhenStopped(tc => tc.Stop());
                });

                System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Indexing [0] requires the assembly to carry Product and Description attributes;
                // the description is the two joined with a space.
                string product = ((System.Reflection.AssemblyProductAttribute)thisAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false)[0]).Product;
                string description = ((System.Reflection.AssemblyDescriptionAttribute)thisAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false)[0]).Description;
                string serviceDescription = string.Format("{0} {1}", product, description);
                string serviceName = thisAssembly.GetName().Name;

                x.RunAsLocalSystem();
                x.SetDescription(serviceDescription);
                x.SetDisplayName(serviceName);
                x.SetServiceName(serviceName);
                // Topshelf recovery: restart one minute after the first and the second failure,
                // with the failure count reset after one day.
                x.EnableServiceRecovery(rc =>
                {
                    rc.RestartService(1);
                    rc.RestartService(1);
                    rc.SetResetPeriod(1);
                });
            });
        }

    }

}
