using System;
using System.IO;
using System.Net;
using DeskTopTimerecorder.Utility;

namespace Suite.Tests.Helpers
{
    /// <summary>
    /// A temporary auth data folder (settings file pointing at the auth server stand-in, one folder per
    /// user SID) and the auth server stand-in on 127.0.0.1 with its own store folder.
    /// </summary>
    public sealed class AuthDataFolder : IDisposable
    {
        private readonly HttpListener _server;
        public string Path { get; }
        public string Store { get; }

        public AuthDataFolder(bool startServer = true)
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "authdata-" + Guid.NewGuid().ToString("N"));
            Store = Path + "-server";
            Directory.CreateDirectory(Path);
            CommonUtility.FOLDER_AUTH_DATA_PATH = Path;
            var port = AesTestServer.FreePort();
            if (startServer) { _server = AuthServer.Program.Start(port, Store); }
            WriteSettings($"127.0.0.1:{port}");
        }

        /// <summary>Writes the settings file and reads it, as the service does at the start of each run.</summary>
        public void WriteSettings(string host, string directory = "/auth")
        {
            File.WriteAllText(System.IO.Path.Combine(Path, "config_app.xml"),
                $"<SettingDTO><Scheme>http</Scheme><Host>{host}</Host><Directory>{directory}</Directory></SettingDTO>");
            AuthLib.Settings.InitSettings();
        }

        public string AddUser(string sid, int companyId, int userId)
        {
            var folder = System.IO.Path.Combine(Path, sid, "usr");
            Directory.CreateDirectory(folder);
            File.WriteAllText(System.IO.Path.Combine(folder, "usr"),
                $"<UserDTO><CompanyId>{companyId}</CompanyId><CompanyCode>C{companyId}</CompanyCode><UserId>{userId}</UserId><UserCode>U{userId}</UserCode></UserDTO>");
            return folder;
        }

        /// <summary>Makes the server know the user, as a credential sync would.</summary>
        public void StoreUserOnServer(int companyId, int userId)
        {
            var folder = System.IO.Path.Combine(Store, "users", "C" + companyId);
            Directory.CreateDirectory(folder);
            File.WriteAllText(System.IO.Path.Combine(folder, $"U{userId}.xml"), "<UserDTO/>");
        }

        public string InFolder(string relative) => System.IO.Path.Combine(Path, relative);

        public void Dispose()
        {
            _server?.Stop();
            _server?.Close();
        }
    }
}
