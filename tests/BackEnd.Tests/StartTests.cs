/*
 * Checks how the started server answers a request with no headers, and that a second server
 * started while the first holds 60500 serves on 60501.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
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
            // An empty dictionary rather than null, so Send adds none of the default headers.
            var answer = await mileVio.Send(HttpMethod.Get, "/", headers: new Dictionary<string, string>());

            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.Equal("Missing required headers", answer.ReasonPhrase);
        }

        [Fact]
        public async Task ASecondServerServesOnTheNextPortWhenTheFirstIsTaken()
        {
            using var second = new callaTix.Server();
            second.StartServer();

            // The second server answers on the next port with the same header refusal.
            var answer = await mileVio.Client.GetAsync("https://127.0.0.1:60501/");

            Assert.Equal("Missing required headers", answer.ReasonPhrase);
        }
    }
}
