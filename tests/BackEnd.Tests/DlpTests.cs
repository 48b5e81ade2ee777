using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using callaTix.Models;
using Xunit;
using ZentaNorService;

namespace BackEnd.Tests
{
    /// <summary>
    /// DLPManager through the started program: a document that the stand-in's rule check prohibits is tracked after
    /// it is opened; once the app that has it open closes it, its changes are uploaded, it is checked in and its copy removed.
    /// </summary>
    [Collection("mileVio")]
    public class DlpTests
    {
        private readonly MileVioFixture mileVio;

        public DlpTests(MileVioFixture mileVio) => this.mileVio = mileVio;

        [Fact]
        public async Task AProhibitedDocumentIsUploadedCheckedInAndRemovedOnceItsAppClosesIt()
        {
            var document = Docs.Add(mileVio, "Secret.txt", "secret v1");
            // The document is changed under its own lock, as every change to a stored document
            // here is, because the running program reads it while requests are handled.
            lock (document)
            {
                // Checked out by the signed-in user, so the check-in at the end can be seen
                // clearing it.
                document.CheckedOut = new StoredCheckOut { Name = "Test User", Guid = mileVio.UserId, When = DateTime.UtcNow, Comment = "editing" };
            }

            // From here on, the rule check answers "prohibited" for this envelope.
            mileVio.State.SetDlpAnswer(document.EnvId, permitted: false);
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];

            Assert.True((bool)(await Docs.Post(mileVio, "open", document, 1, new() { ["openMode"] = "2" }))["success"]);
            await Docs.Eventually(() => Docs.Opened(mileVio).Contains(path));
            // FileShare.None keeps the copy in use until the stream is disposed. Leaving the using
            // block is the app closing the document.
            using (var app = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // The app saves its changes and keeps the file open past the first polls (2 s delay, then every 5 s).
                await Docs.Eventually(() => mileVio.State.DlpChecks.Count(c => c.ObjectReference == $"{document.EnvId}|1|1") == 2);
                var checks = mileVio.State.DlpChecks.Where(c => c.ObjectReference == $"{document.EnvId}|1|1").ToList();
                Assert.All(checks, c => Assert.Equal("CA-REPO001", c.RepositoryId));
                await Task.Delay(1000); // saved in a later second than it was downloaded (times are compared to the second)
                app.SetLength(0);
                app.Write(System.Text.Encoding.UTF8.GetBytes("secret v1, edited"));
                app.Flush();
                // This covers at least one more 5 s poll with the file still open. The asserts
                // below show nothing was uploaded, checked in or removed in that time.
                await Task.Delay(7000);

                Assert.True(File.Exists(path));
                Assert.Equal("secret v1", document.Version(1).Text);
                Assert.NotNull(document.CheckedOut);
                var tracked = Assert.Single((await Docs.List(mileVio)).Where(d => (string)d["EnvId"] == document.EnvId));
                Assert.True((bool)tracked["DLPProhibited"]);
            }

            // The longer wait leaves room for the next poll after the close.
            await Docs.Eventually(() => !File.Exists(path), 15);
            Assert.Equal("secret v1, edited", document.Version(1).Text);
            Assert.Null(document.CheckedOut);
            // The list entry goes some time after the file, so this is polled as well.
            await Docs.Eventually(async () => !(await Docs.List(mileVio)).Any(d => (string)d["EnvId"] == document.EnvId));
        }

        [Fact]
        public async Task AProhibitedCopyWhoseChangesCannotBeToldIsUploadedBeforeItIsRemoved()
        {
            var document = Docs.Add(mileVio, "Unknown.txt", "unknown v1");
            mileVio.State.SetDlpAnswer(document.EnvId, permitted: false);
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];
            Docs.EditLocally(path, "unknown v1, edited");
            // A record without the document's attributes: the version's modified time cannot be read.
            LocalDocumentList.GetLocalDocumentList("api.localhost", mileVio.UserId).GetDocument(document.EnvId, 1, 1).Info.Attributes = null;

            Assert.True((bool)(await Docs.Post(mileVio, "open", document, 1, new() { ["openMode"] = "2" }))["success"]);

            await Docs.Eventually(() => !File.Exists(path), 15);
            Assert.Equal("unknown v1, edited", document.Version(1).Text);
        }

        [Fact]
        public async Task APermittedDocumentIsLeftAloneAfterItIsOpened()
        {
            var document = Docs.Add(mileVio, "Public.txt", "public");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];

            Assert.True((bool)(await Docs.Post(mileVio, "open", document, 1, new() { ["openMode"] = "2" }))["success"]);
            await Docs.Eventually(() => mileVio.State.DlpChecks.Count(c => c.ObjectReference == $"{document.EnvId}|1|1") == 2);
            // A margin after the second check, so a wrong removal would have had time to show.
            await Task.Delay(500);

            var tracked = Assert.Single((await Docs.List(mileVio)).Where(d => (string)d["EnvId"] == document.EnvId));
            Assert.False((bool)tracked["DLPProhibited"]);
            Assert.True(File.Exists(path));
        }
    }
}
