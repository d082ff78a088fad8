/*
 * Runs the web API clients against AesTestServer using the configured request and response
 * passwords. Each request must be a POST of a MessagePack map encrypted with the request password,
 * and each answer is a MessagePack-encoded JSON string encrypted with the response password. The
 * tests cover a successful call, a retry after an unreadable answer, a server error status and an
 * unreachable server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MessagePack;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.WebClient;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using Suite.Tests.Helpers;
using Xunit;

namespace Suite.Tests.WebClient
{
    public class WebClientTests
    {
        private readonly string _requestPassword;
        private readonly string _responsePassword;

        public WebClientTests()
        {
            // The test configuration is loaded before the passwords are read, so the clients and
            // this class use the same values.
            TestConfig.Use();
            _requestPassword = AppCommonConfig.GetValue("REQUEST_AES_PASSWORD");
            _responsePassword = AppCommonConfig.GetValue("RESPONSE_AES_PASSWORD");
        }

        private Dictionary<string, object> ReadRequest(HttpListenerRequest request, byte[] body)
        {
            Assert.Equal("POST", request.HttpMethod);
            Assert.Equal("application/msgpack", request.ContentType);
            // Decrypts with the request password and unpacks the map; integers come back boxed in
            // whichever integer type the deserializer chose, hence Convert.ToInt32 in the tests.
            return MessagePackSerializer.Deserialize<Dictionary<string, object>>(AesTestServer.Decrypt(body, _requestPassword));
        }

        /// <summary>
        /// The JSON travels as a MessagePack string, not as a MessagePack map, and is encrypted
        /// with the response password.
        /// </summary>
        private (int, byte[]) Answer(string json) =>
            (200, AesTestServer.Encrypt(MessagePackSerializer.Serialize(json), _responsePassword));

        [Fact]
        public async Task InventoryService_SendsEncryptedMessagePackAndParsesTheAnswer()
        {
            Dictionary<string, object> received = null;
            using (var server = new AesTestServer((request, body) =>
            {
                received = ReadRequest(request, body);
                return Answer("{\"code\":0,\"errmsg\":\"\",\"result\":{\"allow_pc_info\":true}}");
            }))
            {
                var response = await new InventoryService(server.BaseUrl).TargetCheckAndRegistrationAsync(
                    new TargetCheckAndRegistrationParameter { UserId = 42, ClientVersion = "01.02.03", BaseInfoFile = new byte[] { 1, 2, 3 } });

                // The operation is chosen by the pid query parameter appended to the base URL.
                Assert.Equal("/web_api/v1/?pid=/user/asset_pc_check_and_register", server.Requests[0]);
                // qc is 1 on the first try; the retry test shows it rising with each further try.
                Assert.Equal(1, Convert.ToInt32(received["qc"]));
                Assert.Equal(42, Convert.ToInt32(received["userid"]));
                Assert.Equal("01.02.03", received["cv"]);
                Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])received["systeminfo"]);
                Assert.True(response.HttpResponse.IsSuccess);
                Assert.Equal(0, response.Code);
                // allow_pc_info in the answer maps to AllowPCInfo.
                Assert.True(response.Result.AllowPCInfo);
            }
        }

        [Fact]
        public async Task MessageService_RetriesAFailedTryWithTheNextQueryCount()
        {
            var counts = new List<int>();
            using (var server = new AesTestServer((request, body) =>
            {
                counts.Add(Convert.ToInt32(ReadRequest(request, body)["qc"]));
                // The first answer is too short to hold an IV and a block, so the client's try fails.
                return counts.Count == 1 ? (200, new byte[] { 1, 2, 3 })
                    : Answer("{\"code\":0,\"result\":{\"messages\":[{\"messageid\":7,\"title\":\"Maintenance\",\"message\":\"Tonight\",\"startdate\":\"2026-12-01T00:00:00\",\"enddate\":null}]}}");
            }))
            {
                var response = await new MessageService(server.BaseUrl).GetMessagesAsync(new ReceiveMessageParameter { UserId = 1, Sid = "S-1", Uuid = "U" });

                // Two tries: the failed first answer is retried once with qc 2, and the second
                // answer is parsed.
                Assert.Equal(new[] { 1, 2 }, counts);
                Assert.EndsWith("?pid=/user/asset_message_retrieve", server.Requests[0]);
                var message = Assert.Single(response.Result.Messages);
                Assert.Equal(7, message.MessageId);
                Assert.Equal("Tonight", message.MessageText);
                // startdate parses to a DateTime, and a JSON null end date stays null.
                Assert.Equal(new DateTime(2026, 12, 1), message.StartDate);
                Assert.Null(message.EndDate);
            }
        }

        [Fact]
        public async Task LocaleStringService_NonSuccessStatus_EndsWithoutResultAndWithoutRetry()
        {
            using (var server = new AesTestServer((request, body) => (500, Encoding.UTF8.GetBytes("error"))))
            {
                var response = await new LocaleStringService(server.BaseUrl).GetI18nMessagesAndLicensesAsync(new LocaleStringParameter { UserId = 1 });

                // A non-success status is not retried, so the server sees exactly one request.
                Assert.Single(server.Requests);
                // IsSuccess reports that the exchange completed, while IsSuccessStatusCode carries
                // the 500; with no body parsed, Result is null and Code stays 0.
                Assert.True(response.HttpResponse.IsSuccess);
                Assert.False(response.HttpResponse.IsSuccessStatusCode);
                Assert.Equal(HttpStatusCode.InternalServerError, response.HttpResponse.StatusCode);
                Assert.Null(response.Result);
                Assert.Equal(0, response.Code);
            }
        }

        [Fact]
        public async Task InventoryService_UnreachableServer_EndsWithTheRetryException()
        {
            // The port comes from FreePort and nothing listens on it, so the connection fails; the
            // response keeps the retry exception instead of throwing.
            var response = await new InventoryService($"http://127.0.0.1:{AesTestServer.FreePort()}/web_api/v1/")
                .SendInventoryAsync(new InventoryUpdateParameter { UserId = 1, SysInfoFile = new byte[] { 9 } });

            Assert.False(response.HttpResponse.IsSuccess);
            Assert.NotNull(response.HttpResponse.RetryException);
            Assert.Null(response.Result);
        }
    }
}
