// STAND-IN for the maker's authentication library: the settings and user data objects, read from
// the XML files of the auth data folder (config_app.xml, <sid>/usr/usr).
using System;
using System.Net;

namespace DeskTopTimerecorder.Entity.Dto
{
    /// <summary>Auth server address and proxy (config_app.xml in the auth data folder).</summary>
    public class SettingDTO
    {
        public string Scheme { get; set; }
        public string Host { get; set; }
        public string Directory { get; set; }
        public ProxyDTO Proxy { get; set; } = new ProxyDTO();
    }

    public class ProxyDTO
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        /// <summary>The proxy to use, or null when no host is set (direct connection).</summary>
        public IWebProxy CreateWebProxy()
        {
            if (string.IsNullOrWhiteSpace(Host)) { return null; }
            var proxy = new WebProxy(Host, Port);
            if (!string.IsNullOrEmpty(User)) { proxy.Credentials = new NetworkCredential(User, Password); }
            return proxy;
        }
    }
}

namespace AuthMgr.Entity.Dto
{
    /// <summary>One user of the auth data folder (the file "usr" in &lt;sid&gt;/usr).</summary>
    public class UserDTO
    {
        public int CompanyId { get; set; }
        public string CompanyCode { get; set; }
        public int UserId { get; set; }
        public string UserCode { get; set; }
        public string kotAccount { get; set; }
    }
}

namespace AuthLib
{
    /// <summary>One sign-in record of authLog.txt.</summary>
    public class AuthLogData
    {
        public DateTime Date { get; set; }
        public string UserID { get; set; }
        public string Uniq { get; set; }
        public int Count { get; set; }
        public int Result { get; set; }
        public string Factor { get; set; }
        public string ErrorFactor { get; set; }
        public int Subtype { get; set; }
        public double Score { get; set; }
    }
}
