// STAND-IN for the Topshelf library and the Windows service manager. Only the members that the
// suite's services call. Without a verb the service runs in the console: it is constructed and
// started, then each line on standard input "<SessionChangeReasonCode> <sessionId>" (for example
// "SessionLogon 1") is handed to the session-change callback when EnableSessionChanged() was
// called; end of input or Ctrl+C stops the service. The verbs "install" / "uninstall" run the
// AfterInstall / AfterUninstall actions and print what would be registered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Topshelf.Runtime;

namespace Topshelf
{
    /// <summary>Windows' session change reasons (WTS_* values).</summary>
    public enum SessionChangeReasonCode
    {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        SessionRemoteControl = 9
    }

    public class SessionChangedArguments
    {
        public SessionChangedArguments(SessionChangeReasonCode reasonCode, int sessionId)
        {
            ReasonCode = reasonCode;
            SessionId = sessionId;
        }

        public SessionChangeReasonCode ReasonCode { get; }
        public int SessionId { get; }
    }

    /// <summary>Handed to the service's callbacks; the console host has nothing to control.</summary>
    public interface HostControl
    {
    }

    /// <summary>A service class that starts and stops itself.</summary>
    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    public static class HostFactory
    {
        /// <summary>
        /// Returns nothing in this stub, while Topshelf's HostFactory.Run returns a
        /// TopshelfExitCode.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.Run(Environment.GetCommandLineArgs().Skip(1).ToArray());
        }
    }

    public class HostConfigurator : HostControl, InstallHostSettings
    {
        private readonly List<int> _restartMinutes = new List<int>();
        private int _resetPeriodDays;
        private Action<InstallHostSettings> _afterInstall = s => { };
        private Action _afterUninstall = () => { };
        private bool _sessionChanged;
        private bool _shutdown;
        private string _account = "(default account)";
        private IServiceRunner _service;

        private string ServiceName { get; set; }
        private string DisplayName { get; set; }
        private string Description { get; set; }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            _service = service;
        }

        public void RunAsLocalSystem() => _account = "LocalSystem";
        public void SetDescription(string description) => Description = description;
        public void SetDisplayName(string name) => DisplayName = name;
        public void SetServiceName(string name) => ServiceName = name;
        public void EnableSessionChanged() => _sessionChanged = true;
        public void EnableShutdown() => _shutdown = true;
        public void AfterInstall(Action<InstallHostSettings> action) => _afterInstall = action;
        public void AfterUninstall(Action action) => _afterUninstall = action;

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            var recovery = new ServiceRecoveryConfigurator(this);
            configure(recovery);
        }

        internal void AddRestart(int minutes) => _restartMinutes.Add(minutes);
        internal void SetResetPeriod(int days) => _resetPeriodDays = days;

        /// <summary>
        /// Any verb other than install or uninstall, including Topshelf's start, stop and help,
        /// just runs the service in the console here.
        /// </summary>
        internal void Run(string[] args)
        {
            var verb = args.FirstOrDefault()?.ToLowerInvariant();
            if (verb == "install")
            {
                PrintRegistration("Installing");
                _afterInstall(this);
                Console.WriteLine("Installed (stand-in: nothing was registered).");
                return;
            }
            if (verb == "uninstall")
            {
                PrintRegistration("Uninstalling");
                _afterUninstall();
                Console.WriteLine("Uninstalled (stand-in: nothing was registered).");
                return;
            }
            RunConsole();
        }

        private void PrintRegistration(string action)
        {
            Console.WriteLine($"{action} service {ServiceName}");
            Console.WriteLine($"  display name: {DisplayName}");
            Console.WriteLine($"  description:  {Description}");
            Console.WriteLine($"  account:      {_account}");
            Console.WriteLine($"  events:       session changes {(_sessionChanged ? "on" : "off")}, shutdown {(_shutdown ? "on" : "off")}");
            Console.WriteLine($"  recovery:     restart after {string.Join(", ", _restartMinutes.Select(m => m + " min"))}; reset after {_resetPeriodDays} day(s)");
        }

        private void RunConsole()
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };

            _service.Create(ServiceName);
            if (!_service.Start(this))
            {
                Console.WriteLine($"{ServiceName}: the service did not start.");
                return;
            }
            Console.WriteLine($"{ServiceName} started. Session changes on standard input: <ReasonCode> <sessionId>; end of input or Ctrl+C stops.");

            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) { continue; }
                    if (!_sessionChanged)
                    {
                        Console.WriteLine("Session changes are not enabled for this service.");
                        continue;
                    }
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2
                        || !Enum.TryParse(parts[0], true, out SessionChangeReasonCode reason)
                        || !Enum.IsDefined(typeof(SessionChangeReasonCode), reason)
                        || !int.TryParse(parts[1], out int sessionId))
                    {
                        Console.WriteLine($"Not a session change: {line}");
                        continue;
                    }
                    _service.SessionChanged(this, new SessionChangedArguments(reason, sessionId));
                }
                stop.Set();
            }) { IsBackground = true };
            reader.Start();

            stop.WaitOne();
            _service.Stop(this);
            Console.WriteLine($"{ServiceName} stopped.");
        }
    }

    internal interface IServiceRunner
    {
        void Create(string name);
        bool Start(HostControl host);
        void Stop(HostControl host);
        void SessionChanged(HostControl host, SessionChangedArguments args);
    }

    public class ServiceConfigurator<T> : IServiceRunner where T : class
    {
        private Func<string, T> _factory;
        private Func<T, HostControl, bool> _start = (s, h) => true;
        private Func<T, HostControl, bool> _stop = (s, h) => true;
        private Action<T, HostControl, SessionChangedArguments> _sessionChanged = (s, h, a) => { };
        private T _instance;

        public void ConstructUsing(Func<string, T> factory) => _factory = factory;
        public void WhenStarted(Action<T> start) => _start = (s, h) => { start(s); return true; };
        public void WhenStarted(Func<T, HostControl, bool> start) => _start = start;
        public void WhenStopped(Action<T> stop) => _stop = (s, h) => { stop(s); return true; };
        public void WhenStopped(Func<T, HostControl, bool> stop) => _stop = stop;
        public void WhenSessionChanged(Action<T, HostControl, SessionChangedArguments> sessionChanged) => _sessionChanged = sessionChanged;

        void IServiceRunner.Create(string name) => _instance = _factory(name);
        bool IServiceRunner.Start(HostControl host) => _start(_instance, host);
        void IServiceRunner.Stop(HostControl host) => _stop(_instance, host);
        void IServiceRunner.SessionChanged(HostControl host, SessionChangedArguments args) => _sessionChanged(_instance, host, args);
    }

    public class ServiceRecoveryConfigurator
    {
        private readonly HostConfigurator _host;

        internal ServiceRecoveryConfigurator(HostConfigurator host) { _host = host; }

        public void RestartService(int delayInMinutes) => _host.AddRestart(delayInMinutes);
        public void SetResetPeriod(int days) => _host.SetResetPeriod(days);
    }
}

namespace Topshelf.Runtime
{
    /// <summary>What the AfterInstall action is handed.</summary>
    public interface InstallHostSettings
    {
    }
}
