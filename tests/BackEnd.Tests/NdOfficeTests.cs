/*
 * Checks the /ndoffice and /ndofficeext routes of the local server through the shared fixture.
 * Extension posts a form to /ndofficeext with an empty header set, unlike the fixture's default
 * user headers. The tests cover an open that reports failure, the extension-list query, court
 * filing refused with and without a console message, file content refused for a file that was not
 * court filed, and the version answer, including one given with an eId checked in. The eId
 * check-in is undone in finally with a plain /running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZentaNor.MileVio.Common;

namespace BackEnd.Tests
{
    [Collection("mileVio")]
    public class NdOfficeTests
    {
        private readonly MileVioFixture mileVio;

        public NdOfficeTests(MileVioFixture mileVio) => this.mileVio = mileVio;

        // As ndOffice's browser extension sends them: a form and no headers.
        private Task<HttpResponseMessage> Extension(params string[] fields)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }

            // Passing an empty dictionary rather than null stops Send from adding the default user
            // headers.
            return mileVio.Send(HttpMethod.Post, "/ndofficeext", form, new Dictionary<string, string>());
        }

        [Fact]
        public async Task NdOfficeDoesNotOpenAndTellsWhichExtensionsItCouldOpen()
        {
            var open = await mileVio.Send(HttpMethod.Post, "/ndoffice", new Dictionary<string, string>
            {
                ["action"] = "open", ["doc"] = ":Q12:a:b:c:d:~200101.nev", ["num"] = "1", ["ver"] = "1", ["openMode"] = "1",
            });

            // The open action answers with a JSON false result rather than an error status.
            Assert.Equal("{\"result\":false}", await open.Content.ReadAsStringAsync());
            // The ext query answers with a JSON value: true for docx and false for exe.
            Assert.Equal("{\"value\":true}", await (await mileVio.Send(HttpMethod.Get, "/ndoffice?ext=docx")).Content.ReadAsStringAsync());
            Assert.Equal("{\"value\":false}", await (await mileVio.Send(HttpMethod.Get, "/ndoffice?ext=exe")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task CourtFilingIsRefusedWithoutNdOfficeTellingTheUserUnlessAskedNotTo()
        {
            // Console output is captured to see whether the server printed the message. The
            // original writer is restored in finally so later tests write to the real console.
            var console = Console.Out;
            var shown = new StringWriter();
            Console.SetOut(shown);
            try
            {
                // With skipErrorMessage set to true, court filing still fails with 500 but prints
                // nothing; only the call without it adds the message.
                Assert.Equal(HttpStatusCode.InternalServerError, (await Extension("action", "courtfile", "skipErrorMessage", "true")).StatusCode);
                Assert.DoesNotContain("ndOffice must be installed", shown.ToString());
                Assert.Equal(HttpStatusCode.InternalServerError, (await Extension("action", "courtfile")).StatusCode);
                Assert.Contains("ndOffice must be installed", shown.ToString());
                Assert.Equal(HttpStatusCode.InternalServerError, (await Extension("action", "courtMultipleFiles", "skipErrorMessage", "true")).StatusCode);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public async Task TheExtensionGetsOnlyCourtFiledFilesAndTheVersion()
        {
            // A file written under the fixture's temporary home that was never court filed, so the
            // request for its content must fail.
            string file = Path.Combine(mileVio.Home, "not-court-filed.txt");
            File.WriteAllText(file, "text");

            Assert.Equal(HttpStatusCode.InternalServerError, (await Extension("action", "fileContent", "fileName", file)).StatusCode);
            Assert.Equal(EnvironmentHelper.AppVersion, await (await Extension("action", "apiVersion")).Content.ReadAsStringAsync());
            try
            {
                // A user checked in with an eId; the extension sends it, and no API host.
                await mileVio.Send(HttpMethod.Get, "/running", headers: new Dictionary<string, string> { ["User"] = mileVio.UserId, ["Api-Host"] = MileVioFixture.ApiHost, ["Access-Token"] = "token", ["eId"] = "eid-tester-1" });
                // Only User and eId are sent, with no Api-Host or token, and the version still
                // comes back.
                var withEId = await mileVio.Send(HttpMethod.Post, "/ndofficeext", new Dictionary<string, string> { ["action"] = "apiVersion" }, new Dictionary<string, string> { ["User"] = mileVio.UserId, ["eId"] = "eid-tester-1" });
                Assert.Equal(EnvironmentHelper.AppVersion, await withEId.Content.ReadAsStringAsync());
            }
            finally
            {
                // Checks in again without eId so later tests on the shared server pass with the
                // default headers.
                await mileVio.Send(HttpMethod.Get, "/running");
            }
        }
    }
}
