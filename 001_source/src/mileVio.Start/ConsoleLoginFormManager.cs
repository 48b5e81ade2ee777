/*
 * Signs in to a host without a window by running the OAuth authorization-code flow over plain
 * HTTP. If the OAuth service already has an access token, TryLogin returns true at once. Otherwise
 * it requests the host's OAuth page with redirects turned off and reads the code and state from
 * the Location header of the answer. It then hands the code to the OAuth service, and any step
 * that yields no matching code returns false.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.MileVio.Common;

namespace ZentaNor.MileVio.Client
{
    /// <summary>
    /// Stands in for the login windows: it asks the sign-in page for the code as the system browser would
    /// and hands it to the OAuth service, as LoginWithDefaultBrowserViewModel does.
    /// </summary>
    public class ConsoleLoginFormManager : ILoginFormManager
    {
        /// <summary>
        /// Filled by string.Format in TryLogin: {0} host name, {1} client id, {2} redirect URI, {3}
        /// state.
        /// </summary>
        private const string OAuthUri = "https://{0}/neWeb2/OAuth.aspx?ie7warn=N&client_id={1}&scope=full&response_type=code&redirect_uri={2}&State={3}";
        /// <summary>
        /// Sent again to the code exchange, since OAuth requires it to match the redirect URI of
        /// the authorization request.
        /// </summary>
        private const string DefaultBrowserRedirectUri = "milevio://OAuthCallback";

        /// <summary>
        /// allowLoginFormSuspending is not read here.
        /// </summary>
        public async Task<bool> TryLogin(IOAuthService oAuthService, HostInfo hostInfo, bool allowLoginFormSuspending)
        {
            if (!string.IsNullOrEmpty(await oAuthService.GetAccessTokenAsync(hostInfo)))
            {
                return true;
            }

            Console.WriteLine($"Login form: signing in to {hostInfo.Name}.");
            var state = Guid.NewGuid().ToString();
            // With auto-redirect off, GetAsync returns the redirect answer itself, so its Location
            // header can be read.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var page = await browser.GetAsync(string.Format(OAuthUri, hostInfo.Name, hostInfo.ClientId, DefaultBrowserRedirectUri, state));
            var answer = HttpUtility.ParseQueryString(page.Headers.Location?.Query ?? string.Empty);
            // A state other than the GUID sent here means the answer does not belong to this
            // request.
            if (answer["state"] != state || string.IsNullOrEmpty(answer["code"]))
            {
                return false;
            }

            return await oAuthService.ObtainTokensByCodeAsync(answer["code"], hostInfo, DefaultBrowserRedirectUri, CancellationToken.None);
        }
    }
}
