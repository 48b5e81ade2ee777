using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;
using ZentaNor.MileVio.Client.Common;
using ZentaNor.MileVio.ServerHost;
using ZentaNorService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The started program as the README starts it: a home of its own, the stand-in ZentaNor service on 127.0.0.1:443,
    /// the active host set to it, the console start's controller with its server on 60500, signed in.
    /// </summary>
    public sealed class MileVioFixture : IDisposable
    {
        public const string ApiHost = "https://api.localhost";

        public MileVioFixture()
        {
            // Set before anything starts, so code that reads HOME or XDG_CONFIG_HOME writes under
            // this temporary directory.
            Home = Directory.CreateTempSubdirectory("milevio-home-").FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder to the folder holding BackEnd.sln. If no such
            // folder exists, root becomes null and the loop throws.
            while (!File.Exists(Path.Combine(root.FullName, "BackEnd.sln")))
            {
                root = root.Parent;
            }

            // Puts the repository's stubs/MacHost folder first on PATH, so programs looked up by
            // name are found there first; ':' is the Unix separator.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "MacHost") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            Service = ZentaNorService.Program.Start("--urls", "https://127.0.0.1:443");
            Settings = new SettingsManager();
            Settings.SetActiveHost("localhost");

            Controller = ZentaNor.MileVio.Client.Program.Start();
            // Subscribed before the first sign-in so its true state is recorded; tests read the
            // last entries to follow later sign-outs and sign-ins.
            Controller.LoginStateChanged += (sender, loggedIn) => LoginStates.Add(loggedIn);
            Controller.LoginToZentaNor(false);
            UserId = Controller.GetServerUserInfo().Id;
            // Accepts every server certificate, so the local HTTPS endpoint answers without
            // certificate errors.
            Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            {
                BaseAddress = new Uri("https://127.0.0.1:60500"),
                DefaultRequestVersion = HttpVersion.Version20, // as a browser offers it
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            };
        }

        public string Home { get; }
        public WebApplication Service { get; }
        public ServiceState State => ServiceState.Current;
        public SettingsManager Settings { get; }
        public CallaTixController Controller { get; }
        public List<bool> LoginStates { get; } = new List<bool>();
        public string UserId { get; }
        public HttpClient Client { get; }

        /// <summary>
        /// Sends a request as the ZentaNor web page does: the signed-in user, the API host and a token, and a form when given.
        /// </summary>
        public Task<HttpResponseMessage> Send(HttpMethod method, string path, IDictionary<string, string> form = null, IDictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(method, path);
            // When headers is null, the signed-in user, ApiHost and a fixed token are sent. An
            // empty dictionary, as some tests pass, sends none of them.
            headers ??= new Dictionary<string, string> { ["User"] = UserId, ["Api-Host"] = ApiHost, ["Access-Token"] = "token" };
            foreach (var header in headers)
            {
                // TryAddWithoutValidation lets empty values and any header name through unchanged,
                // which the gate tests need in order to send blank headers.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (form != null)
            {
                request.Content = new FormUrlEncodedContent(form);
            }

            return Client.SendAsync(request);
        }

        public void Dispose()
        {
            Client.Dispose();
            Controller.Dispose();
            Service.StopAsync().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("mileVio")]
    public class MileVioCollection : ICollectionFixture<MileVioFixture>
    {
    }
}
