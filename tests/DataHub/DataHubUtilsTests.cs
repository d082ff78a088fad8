/*
 * Checks how WebApiUtils.HandleResponse maps an InventoryUpdateResponse to a success flag, a
 * status kind and a numeric status, and that AsyncLock admits one holder at a time and releases on
 * Dispose.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Enum;
using MIROVIA.BrareNor.SystemInformation.Service.DataHub.Utils;
using MIROVIA.BrareNor.SystemInformation.WebClient.DataModels;
using Xunit;

namespace Suite.Tests.DataHub
{
    public class DataHubUtilsTests
    {
        /// <summary>
        /// Wraps an HTTP outcome together with the API body's code and error text; code 0 and a
        /// null message are the defaults.
        /// </summary>
        private static InventoryUpdateResponse Response(HttpResponse http, int code = 0, string errMsg = null) =>
            new InventoryUpdateResponse { HttpResponse = http, Code = code, ErrMsg = errMsg };

        [Fact]
        public void HandleResponse_MapsEachOutcomeToItsStatus()
        {
            var ok = WebApiUtils.HandleResponse(Response(new HttpResponse { IsSuccessStatusCode = true, StatusCode = HttpStatusCode.OK }));
            Assert.Equal((true, StatusKbn.ProgramDefined, 0), (ok.IsSuccess, ok.Kind, ok.Status));

            // A successful HTTP exchange with a nonzero API code reports that code under
            // ApiStatusCode, along with the server's errmsg.
            var api = WebApiUtils.HandleResponse(Response(new HttpResponse { IsSuccessStatusCode = true }, 401, "bad user"));
            Assert.Equal((false, StatusKbn.ApiStatusCode, 401, "bad user"), (api.IsSuccess, api.Kind, api.Status, api.ErrorMessage));

            // A RetryException wins over the unset status code and yields 9000 with the
            // exception's message.
            var retry = WebApiUtils.HandleResponse(Response(new HttpResponse { RetryException = new TimeoutException("gone") }));
            Assert.Equal((false, StatusKbn.ProgramDefined, 9000, "gone"), (retry.IsSuccess, retry.Kind, retry.Status, retry.ErrorMessage));

            var http = WebApiUtils.HandleResponse(Response(new HttpResponse { StatusCode = HttpStatusCode.NotFound, ReasonPhrase = "Not Found" }));
            Assert.Equal((false, StatusKbn.HttpStatusCode, 404, "Not Found"), (http.IsSuccess, http.Kind, http.Status, http.ErrorMessage));

            // When the server error also carries an API code and message, the error text combines
            // both in this format instead of using the reason phrase.
            var server = WebApiUtils.HandleResponse(Response(new HttpResponse { StatusCode = HttpStatusCode.InternalServerError, ReasonPhrase = "Error" }, 77, "db down"));
            Assert.Equal("Code:77 Message：db down", server.ErrorMessage);

            // A missing HttpResponse falls through to 9999.
            var unknown = WebApiUtils.HandleResponse(Response(null));
            Assert.Equal((false, StatusKbn.ProgramDefined, 9999), (unknown.IsSuccess, unknown.Kind, unknown.Status));
        }

        [Fact]
        public async Task AsyncLock_LetsOneHolderInAtATime()
        {
            var asyncLock = new AsyncLock();
            var first = await asyncLock.LockAsync();
            var second = asyncLock.LockAsync();
            // The pause gives the second request time to complete if the lock failed to block it.
            await Task.Delay(50);
            Assert.False(second.IsCompleted);

            // Disposing the first handle passes the lock to the waiting request, and a third
            // acquire succeeds once that one is released.
            first.Dispose();
            (await second).Dispose();
            using (await asyncLock.LockAsync()) { }
        }
    }
}
