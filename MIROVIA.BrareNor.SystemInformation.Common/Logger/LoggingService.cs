//UTF-8
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml;

namespace MIROVIA.BrareNor.SystemInformation.Common.Logger
{

    /// <summary>
    /// ログをファイルに書き込む為のサービス
    /// </summary>
    public class LoggingService
    {
        #region Public Property

        /// <summary>
        /// LoadConfig reads this only when a configuration loads, so set it before the first
        /// GetInstance or after ClearInstance; on Windows, for example, "a/b:c" becomes "a_b_c".
        /// </summary>
        public static string FileName { get; set; }

        /// <summary>
        /// True after GetInstance has built the singleton, and false again after ClearInstance.
        /// </summary>
        public static bool IsInstanceCreated { get { return _instance != null;} }

        #endregion

        #region Private Constractor

        /// <summary>
        /// Private constractor to hide normal constractor.
        /// </summary>
        private LoggingService()
        {
            // Assigns the static logger, so each new instance replaces the NLog logger shared by
            // all callers.
            _logger = NLog.LogManager.GetCurrentClassLogger();
        }

        #endregion

        /// <summary>
        /// Must be called before GetInstance.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void ClearInstance() { _instance = null; }

        /// <summary>
        /// Thread unsafe
        /// </summary>
        /// <returns>Singleton Instance</returns>
        public static LoggingService GetInstance() {
            // Return created instance
            if (_instance != null) {
                // Configuration is loaded only on the first call, or on the first call after
                // ClearInstance.
                return _instance;
            }

            var assem = Assembly.GetExecutingAssembly();
            // The external nlog.config beside this library takes priority over the embedded copy.
            var instancePath = Path.Combine(Path.GetDirectoryName(assem.Location), "nlog.config");

            // Define reading nlog.config from embedded resource
            var fromEmbeddedResource = new System.Action(() => {
                // Takes the first resource whose name ends in nlog.config, ignoring case; if there
                // is none, a KeyNotFoundException escapes GetInstance and no instance is stored.
                var resource_name = assem.GetManifestResourceNames()
                                    .FirstOrDefault(x => x.EndsWith("nlog.config", StringComparison.OrdinalIgnoreCase));

                if (resource_name == null) { throw new System.Collections.Generic.KeyNotFoundException("nlog.config"); }

                using (var stream = assem.GetManifestResourceStream(resource_name))
                using (var xmlReader = XmlReader.Create(stream)) {
                    LoadConfig(xmlReader);
                }
            });

            // A missing or unreadable file makes XmlReader throw and lands in the catch, while a
            // file that parses but is not confirmed as initialized returns false; both cases fall
            // back to the embedded resource.
            try
            {
                {
                    var result = false;
                    using (var xmlReader = XmlReader.Create(instancePath)) {
                        result = LoadConfig(xmlReader);
                    }

                    // No use configfile
                    if (!result) {
                        fromEmbeddedResource();
                    }
                }
            }
            catch
            {
                // nlog.configが読めない場合は埋め込みリソースを使用する
                fromEmbeddedResource();
            }

            // Built only after a configuration is applied, so the class logger is created against
            // it.
            _instance = new LoggingService();

            return _instance;
        }

        /// <summary>
        /// Logging by level Debug.
        /// 
        /// Trace(最詳細)
        ///     ↑
        /// Debug(開発中にのみ要注目)
        ///     ↑
        /// Info(開発中/運用中のどちらにも注目)
        ///     ↑
        /// Warn(想定内の非致命問題)
        ///     ↑
        /// Error(想定外の非致命問題)
        ///     ↑
        /// Fatal(致命問題)
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="args">args</param>
        public void PrintDebugLog(string message, params object[] args)
        {
            PrintLog(NLog.LogLevel.Debug, message, args);
        }

        /// <summary>
        /// Logging by level Info.
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="args">args</param>
        public void PrintInfoLog(string message, params object[] args)
        {
            PrintLog(NLog.LogLevel.Info, message, args);
        }

        /// <summary>
        /// Logging by level Warn.
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="args">args</param>
        public void PrintWarnLog(string message, params object[] args)
        {
            PrintLog(NLog.LogLevel.Warn, message, args);
        }

        /// <summary>
        /// Logging by level Error.
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="args">args</param>
        public void PrintErrLog(string message, params object[] args)
        {
            PrintLog(NLog.LogLevel.Error, message, args);
        }

        /// <summary>
        /// Logging by level Error.
        /// </summary>
        /// <param name="ex">Exception</param>
        public void PrintErrLog(Exception ex)
        {
            // Logs the exception alone, with an empty message and no format arguments.
            PrintLog(NLog.LogLevel.Error, ex, string.Empty, null);
        }

        /// <summary>
        /// Logging by level Error.
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="ex">Exception</param>
        /// <param name="args">args</param>
        public void PrintErrLog(string message, Exception ex, params object[] args)
        {
            PrintLog(NLog.LogLevel.Error, ex, message, args);
        }

        /// <summary>
        /// Output Logging
        /// </summary>
        /// <param name="level">LogLevel</param>
        /// <param name="message">Message</param>
        /// <param name="args">args</param>
        public void PrintLog(NLog.LogLevel level, string message, params object[] args)
        {
            // A single static lock orders writes from all threads; a message "Send Start" from
            // thread 7 is logged as "ThreadID : 7 Send Start", with args still filled in by NLog.
            lock (_writeLogLock)
            {
                string logtext = String.Format("ThreadID : {0} ",
                    System.Threading.Thread.CurrentThread.ManagedThreadId
                );

                _logger.Log(level, logtext + message, args);
            }
        }

        /// <summary>
        /// Output Logging
        /// </summary>
        /// <param name="level">LogLevel</param>
        /// <param name="ex">Exception</param>
        /// <param name="message">Message</param>
        /// <param name="args">args</param>
        public void PrintLog(NLog.LogLevel level, Exception ex, string message, params object[] args)
        {
            lock (_writeLogLock)
            {
                string logtext = String.Format("ThreadID : {0} ",
                    System.Threading.Thread.CurrentThread.ManagedThreadId
                );

                _logger.Log(level, ex, logtext + message, args);
            }
        }

        /// <summary>
        /// Returns false and leaves LogManager untouched unless initialization is definitely true,
        /// so the caller can try the embedded configuration.
        /// </summary>
        private static bool LoadConfig(XmlReader xmlReader)
        {
            if (xmlReader == null) { throw new ArgumentNullException("xmlReader"); }

            var configObj = new NLog.Config.XmlLoggingConfiguration(xmlReader);

            // Uncertainty values are falsy
            if (configObj.InitializeSucceeded == null || configObj.InitializeSucceeded == false) {
                return false;
            }
            NLog.LogManager.Configuration = configObj;

            // Set dynamic path for Config
            NLog.LogManager.Configuration.Variables.Add("logDir", SystemEnvironment.GetApplicationDataFolderFullName());

            // Defaults to "output"; a set FileName, with invalid file-name characters turned into
            // '_', replaces it.
            NLog.LogManager.Configuration.Variables.Add("logName", "output");
            if (!string.IsNullOrEmpty(FileName)) {
                var logName = FileName;
                foreach (char invalidChar in Path.GetInvalidFileNameChars()) {
                    logName = logName.Replace(invalidChar, '_');
                }
                NLog.LogManager.Configuration.Variables["logName"] = logName;
            }

            // Applies the new configuration to loggers that already exist.
            NLog.LogManager.LogFactory.ReconfigExistingLoggers();

            return true;
        }

        #region Private Fields

        private static NLog.Logger _logger = null;

        private static LoggingService _instance = null;

        /// <summary>
        /// Static, so one lock covers every instance.
        /// </summary>
        private static object _writeLogLock = new object();

        #endregion
    }
}
