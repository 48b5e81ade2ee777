using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using callaTix;
using Xunit;

namespace BackEnd.Tests
{
    public class ServerTests
    {
        [Fact]
        public async Task ServerRoutesAMissingHeaderAndAGoodRequest()
        {
            string storage = Directory.CreateTempSubdirectory().FullName;
            Delegates.GetCert = () =>
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
            };
            Delegates.IsSessionLocked = () => false;
            Delegates.ndOfficeAvailable = () => false;
            Delegates.ndOfficeExtensionList = () => new string[0];
            Delegates.MileVioVersionInfo = () => "mileVio test";
            Delegates.GetStoredMileVioUserId = () => "user-1";
            Delegates.Echoing = () => true;
            Delegates.EchoRetention = () => 7;
            Delegates.GetFileStorageLocation = () => storage;
            Delegates.GetUseMapi = () => false;

            using var server = new Server();
            server.StartServer();
            using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

            var refused = await client.GetAsync("https://127.0.0.1:60500/");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("Missing required headers", refused.ReasonPhrase);

            var request = new HttpRequestMessage(HttpMethod.Get, "https://127.0.0.1:60500/");
            request.Headers.Add("User", "user-1");
            request.Headers.Add("Api-Host", "https://api.localhost");
            request.Headers.Add("Access-Token", "token");
            var answer = await client.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Contains("\"echoRetention\":7", await answer.Content.ReadAsStringAsync());
            Assert.Equal("mileVio test", answer.Headers.GetValues("User-Agent").Single());
        }
    }
}
