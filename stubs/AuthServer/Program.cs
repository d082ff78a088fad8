// STAND-IN for the authentication server. Usage: AuthServer.exe <port> <store folder>
// Listens on http://127.0.0.1:<port>/ and answers form POSTs whose path ends in
//   /sync     stores the user's data (users/<companyCode>/<userCode>.xml, the usr file sent)
//   /authlog  appends a sign-in record to authlog/<companyCode>.txt, only for a user whose data is stored
//   /i18n     answers the texts of i18n.txt in the store folder ("key=text" lines) as "msg.<key>=<text>"
// Each answer is "key=value" lines with res=OK or res=NG and result=<reason>; a request that cannot
// be accepted (missing or invalid field, unknown user) gets res=NG.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace AuthServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: AuthServer.exe <port> <store folder>");
                return 2;
            }
            Start(port, args[1]);
            Console.WriteLine($"Auth server on http://127.0.0.1:{port}/, storing in {Path.GetFullPath(args[1])}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Starts answering on 127.0.0.1:port in the background; stop the returned listener to end.</summary>
        public static HttpListener Start(int port, string store)
        {
            var server = new Server(store);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) { body = reader.ReadToEnd(); }
                    var page = context.Request.Url.AbsolutePath.TrimEnd('/').Split('/').Last();
                    var answer = server.Handle(context.Request.HttpMethod, page, ParseForm(body));
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath}: {answer["res"]} {answer["result"]}");
                    var bytes = Encoding.UTF8.GetBytes(string.Concat(answer.Select(a => a.Key + "=" + a.Value + "\n")));
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>Reads an application/x-www-form-urlencoded body.</summary>
        private static NameValueCollection ParseForm(string body)
        {
            var form = new NameValueCollection();
            foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var key = separator < 0 ? pair : pair.Substring(0, separator);
                var value = separator < 0 ? string.Empty : pair.Substring(separator + 1);
                form[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return form;
        }
    }

    public class Server
    {
        private readonly string _store;
        private readonly object _lock = new object();

        public Server(string store)
        {
            _store = store;
            Directory.CreateDirectory(store);
        }

        public Dictionary<string, string> Handle(string method, string page, NameValueCollection form)
        {
            if (method != "POST") { return Refuse("POST only"); }
            lock (_lock)
            {
                switch (page)
                {
                    case "sync": return Sync(form);
                    case "authlog": return AuthLog(form);
                    case "i18n": return I18n();
                    default: return Refuse("unknown page " + page);
                }
            }
        }

        private Dictionary<string, string> Sync(NameValueCollection form)
        {
            var missing = Missing(form, "sid", "companyCode", "userCode", "data");
            if (missing != null) { return Refuse(missing); }
            byte[] data;
            try { data = Convert.FromBase64String(form["data"]); }
            catch (FormatException) { return Refuse("data is not base64"); }

            var file = UserFile(form["companyCode"], form["userCode"]);
            if (file == null) { return Refuse("invalid company or user code"); }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            return Accept("stored " + form["sid"]);
        }

        private Dictionary<string, string> AuthLog(NameValueCollection form)
        {
            var missing = Missing(form, "companyCode", "userCode", "date", "uniq", "count", "result");
            if (missing != null) { return Refuse(missing); }
            var file = UserFile(form["companyCode"], form["userCode"]);
            if (file == null || !File.Exists(file)) { return Refuse("unknown user " + form["companyCode"] + "/" + form["userCode"]); }

            var directory = Path.Combine(_store, "authlog");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, form["companyCode"] + ".txt"), string.Join(",",
                new[] { "userCode", "date", "uniq", "count", "result", "factor", "errorFactor", "subtype", "score" }.Select(k => form[k])) + "\n");
            return Accept("logged " + form["uniq"]);
        }

        private Dictionary<string, string> I18n()
        {
            var file = Path.Combine(_store, "i18n.txt");
            if (!File.Exists(file)) { return Refuse("no i18n.txt stored"); }
            var answer = Accept("i18n");
            foreach (var line in File.ReadAllLines(file).Where(l => l.Contains("=")))
            {
                answer["msg." + line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            return answer;
        }

        private string UserFile(string companyCode, string userCode)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', '.' }).ToArray();
            if (companyCode.IndexOfAny(invalid) >= 0 || userCode.IndexOfAny(invalid) >= 0) { return null; }
            return Path.Combine(_store, "users", companyCode, userCode + ".xml");
        }

        private static string Missing(NameValueCollection form, params string[] keys)
        {
            var missing = keys.Where(k => string.IsNullOrEmpty(form[k])).ToList();
            return missing.Count == 0 ? null : "missing " + string.Join(", ", missing);
        }

        private static Dictionary<string, string> Accept(string result) => new Dictionary<string, string> { ["res"] = "OK", ["result"] = result };

        private static Dictionary<string, string> Refuse(string result) => new Dictionary<string, string> { ["res"] = "NG", ["result"] = result };
    }
}
