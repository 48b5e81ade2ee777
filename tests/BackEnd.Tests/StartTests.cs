using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("mileVio")]
    public class StartTests
    {
        private readonly MileVioFixture mileVio;

        public StartTests(MileVioFixture mileVio) => this.mileVio = mileVio;

        [Fact]
        public async Task StartedProgramRefusesARequestWithoutTheRequiredHeaders()
        {
            var answer = await mileVio.Send(HttpMethod.Get, "/", headers: new Dictionary<string, string>());

            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.Equal("Missing required headers", answer.ReasonPhrase);
        }

        [Fact]
        public async Task ASecondServerServesOnTheNextPortWhenTheFirstIsTaken()
        {
            using var second = new callaTix.Server();
            second.StartServer();

            var answer = await mileVio.Client.GetAsync("https://127.0.0.1:60501/");

            Assert.Equal("Missing required headers", answer.ReasonPhrase);
        }

        [Fact]
        public async Task DelegatesAnswerFromTheSettingsBehindThem()
        {
            Preferences.Set("echoDays", 3);
            try
            {
                var status = JObject.Parse(await (await mileVio.Send(HttpMethod.Get, "/")).Content.ReadAsStringAsync());

                Assert.True((bool)status["echo"]);
                Assert.Equal(3, (int)status["echoRetention"]);
                Assert.Equal(mileVio.Settings.GetFileStorageLocation(), (string)status["echoLocation"]);
            }
            finally
            {
                Preferences.Remove("echoDays");
            }
        }
    }
}
