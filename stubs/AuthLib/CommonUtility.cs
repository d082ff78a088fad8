// STAND-IN for the maker's authentication library: auth data folder helpers and the calls to the
// auth server (stubs/AuthServer). The server answers "key=value" lines; the response dictionary
// also carries http_status_code, or is_throw_exception / is_request_timeout when no answer came.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using AuthLib;
using AuthMgr.Entity.Dto;
using DeskTopTimerecorder.Log;

namespace DeskTopTimerecorder.Utility
{
    public static class CommonUtility
    {
        /// <summary>The auth data folder: settings, one folder per user SID, logs.</summary>
        public static string FOLDER_AUTH_DATA_PATH =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AuthMgr", "AuthData");

        private const string USER_FOLDER = "usr";
        private const int REQUEST_TIMEOUT = 30000;

        /// <summary>The object in an XML file, or default when the file does not exist.</summary>
        public static T MakeDTOInstanceFromXMLDataFile<T>(string path)
        {
            if (!File.Exists(path)) { return default(T); }
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>The user whose folder is named after the SID, or null.</summary>
        public static UserDTO sidToUserDTO(string sid)
        {
            if (string.IsNullOrEmpty(sid)) { return null; }
            return MakeDTOInstanceFromXMLDataFile<UserDTO>(Path.Combine(FOLDER_AUTH_DATA_PATH, sid, USER_FOLDER, USER_FOLDER));
        }

        /// <summary>The user of a sign-in record (its SID column).</summary>
        public static UserDTO GetAuthLogUser(AuthLogData data) => sidToUserDTO(data.UserID);

        /// <summary>Runs the action, trying again up to retryCount times when a file is in use.</summary>
        public static void StartFileIO(int retryCount, int intervalMs, Action action)
        {
            for (var tryCount = 0; ; tryCount++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (tryCount < retryCount)
                {
                    Thread.Sleep(intervalMs);
                }
            }
        }

        /// <summary>Sends the user's data (the usr file and its fields) to the auth server.</summary>
        public static bool SyncAllAuthData(UserDTO user, string folder, string errorFolder, out Dictionary<string, string> response)
        {
            response = Post("sync", new Dictionary<string, string>
            {
                ["sid"] = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar))),
                ["companyCode"] = user.CompanyCode,
                ["companyId"] = user.CompanyId.ToString(CultureInfo.InvariantCulture),
                ["userCode"] = user.UserCode,
                ["userId"] = user.UserId.ToString(CultureInfo.InvariantCulture),
                ["data"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, USER_FOLDER)))
            }, errorFolder);
            return IsAccepted(response);
        }

        /// <summary>Sends one (merged) sign-in record of the user to the auth server.</summary>
        public static bool SyncAuthLog(AuthLogData data, UserDTO user, string errorFolder, out Dictionary<string, string> response)
        {
            response = Post("authlog", new Dictionary<string, string>
            {
                ["companyCode"] = user.CompanyCode,
                ["userCode"] = user.UserCode,
                ["date"] = data.Date.ToString("o", CultureInfo.InvariantCulture),
                ["uniq"] = data.Uniq,
                ["count"] = data.Count.ToString(CultureInfo.InvariantCulture),
                ["result"] = data.Result.ToString(CultureInfo.InvariantCulture),
                ["factor"] = data.Factor,
                ["errorFactor"] = data.ErrorFactor,
                ["subtype"] = data.Subtype.ToString(CultureInfo.InvariantCulture),
                ["score"] = data.Score.ToString(CultureInfo.InvariantCulture)
            }, errorFolder);
            return IsAccepted(response);
        }

        internal static bool IsAccepted(Dictionary<string, string> response) =>
            response.TryGetValue("http_status_code", out var status) && status == "200"
            && response.TryGetValue("res", out var res) && res == "OK";

        /// <summary>POSTs the fields (form-urlencoded) to the auth server named by the settings.</summary>
        internal static Dictionary<string, string> Post(string page, Dictionary<string, string> fields, string errorFolder)
        {
            var response = new Dictionary<string, string>();
            try
            {
                var setting = AuthLib.Settings.getConfig(false) ?? throw new InvalidOperationException("No settings file.");
                var url = string.Format("{0}://{1}{2}/{3}", string.IsNullOrEmpty(setting.Scheme) ? "https" : setting.Scheme,
                    setting.Host, (setting.Directory ?? string.Empty).TrimEnd('/'), page);
                var body = new StringBuilder();
                foreach (var field in fields)
                {
                    if (body.Length > 0) { body.Append('&'); }
                    body.Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(field.Value ?? string.Empty));
                }
                var bytes = Encoding.UTF8.GetBytes(body.ToString());

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = REQUEST_TIMEOUT;
                request.Proxy = setting.Proxy?.CreateWebProxy();
                using (var stream = request.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }

                using (var answer = (HttpWebResponse)request.GetResponse())
                {
                    ReadAnswer(answer, response);
                }
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.Timeout)
            {
                response["is_request_timeout"] = "true";
                ErrorLogger.WriteErrorLog(ex, errorFolder);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse answer)
            {
                using (answer) { ReadAnswer(answer, response); }
            }
            catch (Exception ex)
            {
                response["is_throw_exception"] = "true";
                ErrorLogger.WriteErrorLog(ex, errorFolder);
            }
            return response;
        }

        private static void ReadAnswer(HttpWebResponse answer, Dictionary<string, string> response)
        {
            response["http_status_code"] = ((int)answer.StatusCode).ToString(CultureInfo.InvariantCulture);
            using (var reader = new StreamReader(answer.GetResponseStream(), Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var separator = line.IndexOf('=');
                    if (separator > 0) { response[line.Substring(0, separator)] = line.Substring(separator + 1); }
                }
            }
        }
    }

    /// <summary>Runs the program only in the first process that holds the named mutex.</summary>
    public static class MultiInstanceBlocker
    {
        public static void Start(string mutexName, Action action)
        {
            using (var mutex = new Mutex(true, mutexName, out bool createdNew))
            {
                if (!createdNew) { return; }
                try
                {
                    action();
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }

    /// <summary>The library's own message texts.</summary>
    public static class Common
    {
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            ["00001"] = "The settings file could not be read. Please reinstall or contact your administrator.",
        };

        public static string GetMessage(string key) => Messages.TryGetValue(key, out var text) ? text : key;
    }

    public static class ExternalApplicationUtility
    {
        /// <summary>Opens the address in the user's default browser.</summary>
        public static void OpenBrowser(string address)
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
    }
}

namespace DeskTopTimerecorder.Control
{
    public static class NetworkController
    {
        /// <summary>The protocols the programs allow for HTTPS.</summary>
        public static SecurityProtocolType SecurityProtocolType => SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

        /// <summary>True when a network connection is available.</summary>
        public static bool IsOnLine() => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
    }
}

namespace DeskTopTimerecorder.Log
{
    /// <summary>Appends errors to &lt;auth data folder&gt;/&lt;folder&gt;/error_yyyyMMdd.log.</summary>
    public static class ErrorLogger
    {
        private const string DEFAULT_FOLDER = "ErrorLog";
        private static readonly object WriteLock = new object();

        public static void WriteErrorLog(Exception ex) => WriteErrorLog(ex, DEFAULT_FOLDER);

        public static void WriteErrorLog(Exception ex, string folder) => Write(ex.ToString(), folder);

        public static void WriteErrorLog(string message, string folder) => Write(message, folder);

        private static void Write(string text, string folder)
        {
            lock (WriteLock)
            {
                var directory = Path.Combine(DeskTopTimerecorder.Utility.CommonUtility.FOLDER_AUTH_DATA_PATH, folder ?? DEFAULT_FOLDER);
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, $"error_{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:yyyy/MM/dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
    }
}
