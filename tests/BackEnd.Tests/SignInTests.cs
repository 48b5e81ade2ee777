/*
 * Tests the controller's sign-in cycle against the local service. It covers the startup sign-in
 * and /running, sign-out revoking tokens and clearing the user, an expired access token refreshed
 * during a document download, a code exchange refused for a wrong client secret, and a refused
 * refresh bringing the login form back. Token state is read from the IAuthorizationDataStorage
 * resolved from the program's container and checked against the service state. Tests that end
 * signed out sign back in, so the shared fixture stays signed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Contracts.Infrastructure.IoC;

namespace BackEnd.Tests
{
    [Collection("mileVio")]
    public class SignInTests
    {
        private readonly MileVioFixture mileVio;
        private readonly IAuthorizationDataStorage storage;

        public SignInTests(MileVioFixture mileVio)
        {
            this.mileVio = mileVio;
            // Resolved from the same container the started program uses, so it reads the tokens
            // the controller stores.
            storage = InjectionContainer.Current.Resolve<IAuthorizationDataStorage>();
        }

        [Fact]
        public async Task TheStartedProgramSignsInAndAnswersRunningForTheSignedInUser()
        {
            // LoginStates records every change since the fixture subscribed; a true entry shows
            // the startup sign-in raised the event.
            Assert.Contains(true, mileVio.LoginStates);
            Assert.Equal(mileVio.State.SignInUser().Id, mileVio.UserId);

            var answer = await mileVio.Send(HttpMethod.Get, "/running");

            Assert.Equal("true", await answer.Content.ReadAsStringAsync());
        }

        [Fact]
        public void SignOutRevokesTheTokensAndClearsTheUser()
        {
            // Kept before sign-out so the service can be asked afterwards whether this token is
            // still valid.
            string token = storage.GetAccessToken();

            mileVio.Controller.LogoutFromZentaNor();

            Assert.False(mileVio.LoginStates.Last());
            Assert.Null(mileVio.Controller.GetServerUserInfo());
            // A null from ValidateAccessToken means the service no longer accepts the token.
            Assert.Null(mileVio.State.ValidateAccessToken(token));

            mileVio.Controller.LoginToZentaNor(false);
            Assert.True(mileVio.LoginStates.Last());
            Assert.Equal(mileVio.UserId, mileVio.Controller.GetServerUserInfo().Id);
        }

        [Fact]
        public async Task AnAccessTokenThatTheServiceNoLongerTakesIsRefreshedOnce()
        {
            string before = storage.GetAccessToken();
            // Expiring tokens on the service side makes the stored token fail, so the download
            // only succeeds after a refresh. A new stored token that validates shows the refresh
            // happened.
            mileVio.State.ExpireAccessTokens();

            var answer = await mileVio.Send(HttpMethod.Post, "/document", new Dictionary<string, string>
            {
                ["action"] = "download", ["doc"] = ":Q12:a:b:c:d:~200101.nev", ["num"] = "1", ["ver"] = "1",
            });

            Assert.True((bool)JObject.Parse(await answer.Content.ReadAsStringAsync())["success"]);
            Assert.NotEqual(before, storage.GetAccessToken());
            Assert.NotNull(mileVio.State.ValidateAccessToken(storage.GetAccessToken()));
        }

        [Fact]
        public async Task ACodeExchangeWithAWrongClientSecretIsRefused()
        {
            // Redirects are not followed, so the code can be read from the Location header the
            // authorize page returns.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var page = await browser.GetAsync("https://localhost/neWeb2/OAuth.aspx?client_id=milevio-dev&response_type=code&redirect_uri=milevio://OAuthCallback&state=s");
            string code = HttpUtility.ParseQueryString(page.Headers.Location.Query)["code"];
            var host = new HostInfo { Name = "localhost", ClientId = "milevio-dev", ClientSecret = "wrong" };

            bool obtained = await InjectionContainer.Current.Resolve<IOAuthService>().ObtainTokensByCodeAsync(code, host, "milevio://OAuthCallback", CancellationToken.None);

            Assert.False(obtained);
        }

        [Fact]
        public void ARefusedRefreshShowsTheLoginFormAgain()
        {
            // With the refresh token revoked and access tokens expired, refreshing fails.
            // ShowLoginForm must then produce exactly false and then true after the count taken
            // here, plus a token the service accepts.
            mileVio.State.RevokeToken(storage.GetRefreshToken(), "refresh_token", mileVio.UserId);
            mileVio.State.ExpireAccessTokens();
            int states = mileVio.LoginStates.Count;

            string token = callaTix.Delegates.ShowLoginForm(true);

            Assert.Equal(new[] { false, true }, mileVio.LoginStates.Skip(states));
            Assert.NotNull(mileVio.State.ValidateAccessToken(token));
        }
    }
}
