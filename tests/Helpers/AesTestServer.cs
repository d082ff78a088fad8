/*
 * Runs a small loopback HTTP server for the web client tests and supplies the matching AES
 * helpers. The constructor picks a free port, starts the listener and launches a background loop
 * that serves requests one after another. For each request the loop reads the body, logs the path
 * and query in Requests, and sends back the handler's status and bytes. Tests use Encrypt and
 * Decrypt to read what the clients sent and to build encrypted answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Suite.Tests.Helpers
{
    /// <summary>
    /// HTTP server on 127.0.0.1 for the web API clients: the handler gets each request (path and query,
    /// body) and returns the status and body to answer with. AES helpers follow the clients' format:
    /// IV (16 bytes) + AES-256-CBC ciphertext, key = SHA-256 of the password.
    /// </summary>
    public sealed class AesTestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Receives the request and its raw body and returns the status code and response body.
        /// </summary>
        private readonly Func<HttpListenerRequest, byte[], (int Status, byte[] Body)> _handler;
        public string BaseUrl { get; }
        /// <summary>
        /// Path and query of each request in arrival order, recorded before the handler runs.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        public AesTestServer(Func<HttpListenerRequest, byte[], (int Status, byte[] Body)> handler)
        {
            _handler = handler;
            // The prefix includes the API path, so the listener accepts only requests under it.
            BaseUrl = $"http://127.0.0.1:{FreePort()}/web_api/v1/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Loop);
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose a free port, which is read back
        /// before the probe stops; nothing listens there afterwards, and the unreachable-server
        /// test relies on that.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose has stopped the listener, and that ends the
                // loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                using (var body = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(body);
                    // The lock serialises writes to the shared list from this background task.
                    lock (Requests) { Requests.Add(context.Request.Url.PathAndQuery); }
                    var (status, answer) = _handler(context.Request, body.ToArray());
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }
        }

        public static byte[] Encrypt(byte[] data, string password)
        {
            using (var aes = Create(password))
            {
                // A new random IV on every call, so the same input encrypts to different bytes.
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    // PKCS7 pads to whole 16-byte blocks: 3 bytes of input give one block, so the
                    // result is 16 + 16 = 32 bytes.
                    var result = new byte[16 + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, 16);
                    Buffer.BlockCopy(cipher, 0, result, 16, cipher.Length);
                    return result;
                }
            }
        }

        public static byte[] Decrypt(byte[] data, string password)
        {
            using (var aes = Create(password))
            {
                var iv = new byte[16];
                // Data shorter than 16 bytes makes this copy throw before any decryption.
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }

        private static Aes Create(string password)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // SHA-256 yields 32 bytes, which selects AES-256; the caller disposes the returned
            // instance.
            using (var sha = SHA256.Create()) { aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password)); }
            return aes;
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
