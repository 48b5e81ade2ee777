/*
 * Drives the local server's header gate through the shared fixture. Each request starts from the
 * default User, Api-Host and Access-Token set with one header replaced, and the tests read the
 * status, reason phrase and response headers. They cover empty headers, an eId or user the server
 * has not accepted, and which origins get CORS answers on the document and extension routes. After
 * checking in an eId through /running, a plain /running is sent in finally so later tests on the
 * shared fixture start without it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZentaNor.MileVio.Common;

namespace BackEnd.Tests
{
    [Collection("mileVio")]
    public class GateTests
    {
        /// <summary>
        /// Shared by every class in the collection, so server state that a test changes is still
        /// there for the next test.
        /// </summary>
        private readonly MileVioFixture mileVio;

        public GateTests(MileVioFixture mileVio) => this.mileVio = mileVio;

        /// <summary>
        /// Builds the same defaults Send uses and then overwrites or adds one header; With("eId",
        /// "eid-tester-1") keeps the three defaults and adds eId.
        /// </summary>
        private Dictionary<string, string> With(string name, string value)
        {
            var headers = new Dictionary<string, string> { ["User"] = mileVio.UserId, ["Api-Host"] = MileVioFixture.ApiHost, ["Access-Token"] = "token" };
            headers[name] = value;
            return headers;
        }

        /// <summary>
        /// Reads from NonValidated so headers are seen as the server wrote them. Returns null when
        /// the header is absent, which the CORS assertions rely on; more than one value comes back
        /// joined into one string.
        /// </summary>
        private static string Header(HttpResponseMessage answer, string name) =>
            answer.Headers.NonValidated.TryGetValues(name, out var values) ? values.ToString() : null;

        [Fact]
        public async Task AnEmptyHeaderIsRefusedWithItsReason()
        {
            // Each header is blanked in turn while the other two stay valid, so the reason phrase
            // must name exactly the empty one.
            foreach (string header in new[] { "User", "Api-Host", "Access-Token" })
            {
                var answer = await mileVio.Send(HttpMethod.Get, "/", headers: With(header, ""));

                Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
                Assert.Equal($"Invalid {header} header", answer.ReasonPhrase);
            }
        }

        [Fact]
        public async Task OnlyTheEIdCheckedInWithAndTheSignedInUserPass()
        {
            // Before any check-in, an eId the server has not seen fails with 500, and so does a
            // User of "DUCOT-MV99".
            Assert.Equal(HttpStatusCode.InternalServerError, (await mileVio.Send(HttpMethod.Get, "/", headers: With("eId", "eid-tester-1"))).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await mileVio.Send(HttpMethod.Get, "/", headers: With("User", "DUCOT-MV99"))).StatusCode);
            // The same user posting createfile must not reach storage; the search below covers the
            // whole storage tree for any file with that name.
            var otherUsers = await mileVio.Send(HttpMethod.Post, "/document", new Dictionary<string, string> { ["action"] = "createfile", ["ext"] = "txt", ["name"] = "Not for another user" }, With("User", "DUCOT-MV99"));
            Assert.Equal(HttpStatusCode.InternalServerError, otherUsers.StatusCode);
            Assert.Empty(Directory.GetFiles(mileVio.Settings.GetFileStorageLocation(), "Not for another user*", SearchOption.AllDirectories));
            try
            {
                // Checking in through /running with the eId is what lets the next request with
                // that eId pass.
                await mileVio.Send(HttpMethod.Get, "/running", headers: With("eId", "eid-tester-1"));
                var answer = await mileVio.Send(HttpMethod.Get, "/", headers: With("eId", "eid-tester-1"));

                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                // A passing request gets back the session value and the app version as User-Agent.
                Assert.Equal("session-tester-1", Header(answer, "mileVioSession"));
                Assert.Equal("mileVio " + EnvironmentHelper.AppVersion, Header(answer, "User-Agent"));
                // Once an eId is checked in, a request with the default headers and no eId is
                // refused.
                Assert.Equal(HttpStatusCode.InternalServerError, (await mileVio.Send(HttpMethod.Get, "/")).StatusCode);
            }
            finally
            {
                // Runs even when an assertion fails, checking in again without eId so the shared
                // server accepts the default headers in later tests.
                await mileVio.Send(HttpMethod.Get, "/running");
            }
        }

        [Fact]
        public async Task CorsHeadersGoOnlyToZentaNorOriginsAndToNdOfficeExtensionRequests()
        {
            // The preflight asks for the User and eId headers and for private network access;
            // copies of this set go to two different origins.
            var preflight = new Dictionary<string, string> { ["Access-Control-Request-Headers"] = "User, eId", ["Access-Control-Request-Private-Network"] = "true" };
            var zentaNor = await mileVio.Send(HttpMethod.Options, "/document", headers: new Dictionary<string, string>(preflight) { ["Origin"] = "https://vault.zentanor.com" });
            var other = await mileVio.Send(HttpMethod.Options, "/document", headers: new Dictionary<string, string>(preflight) { ["Origin"] = "https://zentanor.com.example" });
            var extension = await mileVio.Send(HttpMethod.Options, "/ndofficeext", headers: new Dictionary<string, string> { ["Origin"] = "chrome-extension://ndoffice" });
            var otherAtExtension = await mileVio.Send(HttpMethod.Options, "/ndofficeext", headers: new Dictionary<string, string> { ["Origin"] = "https://zentanor.com.example" });

            Assert.Equal("https://vault.zentanor.com", Header(zentaNor, "Access-Control-Allow-Origin"));
            Assert.Equal("GET, POST, PUT, DELETE, OPTIONS", Header(zentaNor, "Access-Control-Allow-Methods"));
            Assert.Equal("User, eId", Header(zentaNor, "Access-Control-Allow-Headers"));
            Assert.Equal("true", Header(zentaNor, "Access-Control-Allow-Private-Network"));
            // An origin whose host only begins with the same domain name gets neither the origin
            // nor private network permission back.
            Assert.Null(Header(other, "Access-Control-Allow-Origin"));
            Assert.Null(Header(other, "Access-Control-Allow-Private-Network"));
            Assert.Equal("chrome-extension://ndoffice", Header(extension, "Access-Control-Allow-Origin"));
            // The extension route allows fewer methods and does not grant private network access,
            // even to the origin it accepts.
            Assert.Equal("GET, POST, OPTIONS", Header(extension, "Access-Control-Allow-Methods"));
            Assert.Null(Header(extension, "Access-Control-Allow-Private-Network"));
            Assert.Null(Header(otherAtExtension, "Access-Control-Allow-Origin"));
        }
    }
}
