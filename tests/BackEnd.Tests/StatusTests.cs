/*
 * Tests the status, info, setValue and running routes of the local server through the shared
 * fixture. As builds the default header set for any user with an optional eId, and SetValue posts
 * name, value pairs as a form with the default headers. Several tests change shared state: a
 * stored preference, the signed-in user's advanced authentication flag, or the signed-in user id.
 * Each restores that state in finally and ends with a plain /running, so later tests pass with the
 * default headers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using Xunit;
using ZentaNor.MileVio.Common;

namespace BackEnd.Tests
{
    [Collection("mileVio")]
    public class StatusTests
    {
        private readonly MileVioFixture mileVio;

        public StatusTests(MileVioFixture mileVio) => this.mileVio = mileVio;

        /// <summary>
        /// As("DUCOT-MV02", "eid-secure-1") gives User, Api-Host, Access-Token and eId; when eId is
        /// null the header is left out rather than sent empty.
        /// </summary>
        private Dictionary<string, string> As(string user, string eId = null)
        {
            var headers = new Dictionary<string, string> { ["User"] = user, ["Api-Host"] = MileVioFixture.ApiHost, ["Access-Token"] = "token" };
            if (eId != null)
            {
                headers["eId"] = eId;
            }

            return headers;
        }

        /// <summary>
        /// Pairs the fields as name, value: SetValue("action", "echoRetention", "days", "5") posts
        /// action and days. An odd count throws on the missing value.
        /// </summary>
        private Task<HttpResponseMessage> SetValue(params string[] fields)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }

            return mileVio.Send(HttpMethod.Post, "/setValue", form);
        }

        [Fact]
        public async Task StatusAndInfoAnswerFromTheSettingsAndTheVersionBehindTheirDelegates()
        {
            // echoDays set to 3 should come back as echoRetention 3 in the status. It is removed
            // in finally so the preference does not carry into other tests.
            Preferences.Set("echoDays", 3);
            try
            {
                var status = JObject.Parse(await (await mileVio.Send(HttpMethod.Get, "/")).Content.ReadAsStringAsync());
                var info = JObject.Parse(await (await mileVio.Send(HttpMethod.Get, "/mileVioInfo")).Content.ReadAsStringAsync());

                Assert.True((bool)status["echo"]);
                Assert.Equal(3, (int)status["echoRetention"]);
                Assert.Equal(mileVio.Settings.GetFileStorageLocation(), (string)status["echoLocation"]);
                Assert.False((bool)status["ndOffice"]);
                Assert.Empty(status["ndOfficeExtensions"]);
                Assert.False((bool)status["useMapi"]);
                Assert.Equal(EnvironmentHelper.AppVersion, (string)info["mileVioVersion"]);
            }
            finally
            {
                Preferences.Remove("echoDays");
            }
        }

        [Fact]
        public async Task SetValueAnswersWithEachActionsDelegate()
        {
            // Each handled action answers with the plain text true.
            Assert.Equal("true", await (await SetValue("action", "echoRetention", "days", "5")).Content.ReadAsStringAsync());
            Assert.Equal("true", await (await SetValue("action", "echoLocation", "path", mileVio.Home)).Content.ReadAsStringAsync());
            Assert.Equal("true", await (await SetValue("action", "useMapi", "useMapi", "false")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SetValueRefusesMissingDaysUnreadableUseMapiAndAnUnknownAction()
        {
            // A missing days field and a useMapi value of "yes" fail with 500, while an action
            // name that is not handled, echoDays, gives 404.
            Assert.Equal(HttpStatusCode.InternalServerError, (await SetValue("action", "echoRetention")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await SetValue("action", "useMapi", "useMapi", "yes")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await SetValue("action", "echoDays", "days", "5")).StatusCode);
        }

        [Fact]
        public async Task RunningChecksTheUserAndTheirEIdWithTheService()
        {
            try
            {
                var running = await mileVio.Send(HttpMethod.Get, "/running", headers: As(mileVio.UserId, "eid-tester-1"));
                // The /running/ndofficeext route passes with only User and Api-Host, without a
                // token or eId.
                var fromNdOffice = await mileVio.Send(HttpMethod.Get, "/running/ndofficeext", headers: new Dictionary<string, string> { ["User"] = mileVio.UserId, ["Api-Host"] = MileVioFixture.ApiHost });

                Assert.Equal("true", await running.Content.ReadAsStringAsync());
                Assert.Equal("session-tester-1", running.Headers.GetValues("mileVioSession").Single());
                Assert.Equal("true", await fromNdOffice.Content.ReadAsStringAsync());
                // A User of "DUCOT-MV99", or an eId the service does not accept for this user, is
                // refused with 500.
                Assert.Equal(HttpStatusCode.InternalServerError, (await mileVio.Send(HttpMethod.Get, "/running", headers: As("DUCOT-MV99"))).StatusCode);
                Assert.Equal(HttpStatusCode.InternalServerError, (await mileVio.Send(HttpMethod.Get, "/running", headers: As(mileVio.UserId, "eid-secure-1"))).StatusCode);
            }
            finally
            {
                await mileVio.Send(HttpMethod.Get, "/running");
            }
        }

        [Fact]
        public async Task UnderAdvancedAuthenticationRunningWantsAnEId()
        {
            // With the flag on for the service's signed-in user, /running without eId fails. The
            // flag is turned off and a plain /running sent in finally to restore the default
            // state.
            mileVio.State.SignInUser().AdvancedAuthentication = true;
            try
            {
                Assert.Equal(HttpStatusCode.InternalServerError, (await mileVio.Send(HttpMethod.Get, "/running")).StatusCode);
                Assert.Equal("true", await (await mileVio.Send(HttpMethod.Get, "/running", headers: As(mileVio.UserId, "eid-tester-1"))).Content.ReadAsStringAsync());
            }
            finally
            {
                mileVio.State.SignInUser().AdvancedAuthentication = false;
                await mileVio.Send(HttpMethod.Get, "/running");
            }
        }

        [Fact]
        public async Task RunningStoresTheUserNameThatLaterRequestsAreCheckedAgainst()
        {
            // Records the current sign-in id, then changes the service's signed-in user id and
            // signs out and in, so the controller now signs in as DUCOT-MV02.
            await mileVio.Send(HttpMethod.Get, "/running");
            string first = mileVio.State.SignInUserId;
            mileVio.State.SignInUserId = "DUCOT-MV02";
            mileVio.Controller.LogoutFromZentaNor();
            mileVio.Controller.LoginToZentaNor(false);
            try
            {
                // Before the /running check-in with the eId, the new user's request fails; after
                // it, the same user with that eId passes.
                var before = await mileVio.Send(HttpMethod.Get, "/", headers: As("DUCOT-MV02"));
                await mileVio.Send(HttpMethod.Get, "/running", headers: As("DUCOT-MV02", "eid-secure-1"));
                var after = await mileVio.Send(HttpMethod.Get, "/", headers: As("DUCOT-MV02", "eid-secure-1"));

                Assert.Equal(HttpStatusCode.InternalServerError, before.StatusCode);
                Assert.Equal(HttpStatusCode.OK, after.StatusCode);
            }
            finally
            {
                // Restores the first user id and signs out and in again, so the controller and the
                // server go back to the original user.
                mileVio.State.SignInUserId = first;
                mileVio.Controller.LogoutFromZentaNor();
                mileVio.Controller.LoginToZentaNor(false);
                await mileVio.Send(HttpMethod.Get, "/running");
            }
        }
    }
}
