/*
 * Drives the document endpoints of the running program over HTTP and checks their effects on disk,
 * in the tracked list from GET /document and in the stored service documents. Each test first
 * seeds a document of its own with Docs.Add, which gives it a distinct envelope id and DocId from
 * a shared counter, so tests in the collection never meet each other's documents. Most actions act
 * on a local copy, so a test downloads before it opens, prints, uploads, queries or deletes. A
 * document that was never downloaded makes open answer 500 and print answer success false. Local
 * edits go through Docs.EditLocally, and changes elsewhere through Docs.ChangeOnService or under
 * lock(document), which is the lock ChangeOnService also takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MacHost;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using Xunit;
using ZentaNorService;

namespace BackEnd.Tests
{
    /// <summary>
    /// The document jobs of callaTix's DocumentModule, through HTTPS on the started program, against the stand-in
    /// ZentaNor service, on documents each test puts there.
    /// </summary>
    [Collection("mileVio")]
    public class DocumentTests
    {
        /// <summary>
        /// The collection fixture shared by every test here. It provides Send, Client, Home,
        /// Settings, UserId and the service State that documents are added to.
        /// </summary>
        private readonly MileVioFixture mileVio;

        /// <summary>
        /// xUnit passes in the fixture of the "mileVio" collection named on the class.
        /// </summary>
        public DocumentTests(MileVioFixture mileVio) => this.mileVio = mileVio;

        // ------------------------------------------------------------------ download

        [Fact]
        public async Task DownloadWritesTheVersionToTheUsersFolderAndTracksIt()
        {
            // The two texts become versions 1 and 2, and only version 2 is fetched.
            var document = Docs.Add(mileVio, "Contract.docx", "contract v1", "contract v2");

            var answer = await Docs.Post(mileVio, "download", document, 2);

            Assert.True((bool)answer["success"]);
            string path = (string)answer["value"];
            // Document copies are named "{Name} {DocId} v{version}{extension}". For the first
            // document added in a run, that is "Contract 7000-0000-0001 v2.docx" in the user's
            // folder.
            Assert.Equal(Path.Combine(Docs.Folder(mileVio), $"Contract {document.DocId} v2.docx"), path);
            Assert.Equal("contract v2", File.ReadAllText(path));
            // The tracked list must hold an entry whose location, version and envelope id all
            // match this copy, not just any entry for the document.
            Assert.Contains(await Docs.List(mileVio), d => (string)d["Location"] == path && (int)d["Version"] == 2 && (string)d["EnvId"] == document.EnvId);
        }

        [Fact]
        public async Task DownloadOfAnAttachmentWritesTheAttachmentOfThatVersion()
        {
            // Built by hand so that only version 2 carries an attachment, which lets the download
            // below pick the attachment of that exact version.
            var document = Docs.Add(mileVio, new StoredDocument
            {
                Name = "Offer", Extension = "docx",
                Versions =
                {
                    new StoredVersion { Text = "offer v1" },
                    new StoredVersion { Text = "offer v2", Attachments = { new StoredAttachment { Id = "notes-2", Name = "Notes", Ext = "txt", Text = "notes of v2" } } },
                },
            });

            // The extra attachmentId field switches the download from the document copy to the
            // named attachment of version 2.
            var answer = await Docs.Post(mileVio, "download", document, 2, new() { ["attachmentId"] = "notes-2" });

            Assert.True((bool)answer["success"]);
            string path = (string)answer["value"];
            // Attachment copies use the attachment's own name and extension, followed by DocId,
            // attachment id and version.
            Assert.Equal(Path.Combine(Docs.Folder(mileVio), $"Notes {document.DocId} notes-2 v2.txt"), path);
            Assert.Equal("notes of v2", File.ReadAllText(path));
            // The attachment route puts "/{attachmentId}" after the encoded envelope id, then
            // "|{docNum}|{version}".
            var isOpen = await Docs.Get(mileVio, $"{Docs.Url(document.EnvId)}/notes-2|1|2/isopen");
            // The download leaves no handle open on the file, so the fresh copy must not count as
            // open.
            Assert.False((bool)isOpen["IsOpen"]);

            // An unknown attachment id still gets a 2xx response, because Read asserts the status,
            // but the body carries success false.
            var wrong = await Docs.Post(mileVio, "download", document, 2, new() { ["attachmentId"] = "nothing" });
            Assert.False((bool)wrong["success"]);

            // The copy is gone and the attachment renamed on the service: the list follows the new download.
            File.Delete(path);
            // Renamed under the document's lock, as ChangeOnService changes content.
            lock (document)
            {
                document.Version(2).Attachments[0].Name = "Notes, renamed";
            }

            // With the old copy deleted and the name changed, the path is taken from the response
            // rather than predicted. The test only requires that the list tracks that new
            // location.
            string renamed = (string)(await Docs.Post(mileVio, "download", document, 2, new() { ["attachmentId"] = "notes-2" }))["value"];
            Assert.Contains(await Docs.List(mileVio), d => (string)d["Location"] == renamed);
        }

        [Fact]
        public async Task ASecondDownloadOfAnUnchangedCopyReusesIt()
        {
            var document = Docs.Add(mileVio, "Minutes.txt", "minutes");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];
            lock (document)
            {
                // Content that would show if the copy were downloaded again (the document's modified time stays).
                document.Version(1).Text = "minutes, not downloaded";
            }

            // Only the text changed while the modified times stayed, so the expected answer is the
            // same path with the old content. This shows the copy is judged by time and not
            // refetched.
            var again = await Docs.Post(mileVio, "download", document, 1);

            Assert.Equal(path, (string)again["value"]);
            Assert.Equal("minutes", File.ReadAllText(path));
        }

        [Fact]
        public async Task ACopyChangedOnlyHereIsReusedAsItIs()
        {
            var document = Docs.Add(mileVio, "Draft.txt", "draft");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];
            // Moves the copy's write time past the second recorded at download, so the copy counts
            // as changed locally while the service version is untouched.
            Docs.EditLocally(path, "draft, edited here");

            var again = await Docs.Post(mileVio, "download", document, 1);

            // Only the local side changed, so the download must hand back the same file with the
            // local edit intact.
            Assert.Equal(path, (string)again["value"]);
            Assert.Equal("draft, edited here", File.ReadAllText(path));
        }

        [Fact]
        public async Task ADocumentRenamedOnTheServiceIsDownloadedUnderItsNewName()
        {
            var document = Docs.Add(mileVio, "Old name.txt", "renamed text");
            string oldPath = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];
            lock (document)
            {
                // Only the service name changes. The modified time stays, so nothing else on the
                // service looks different.
                document.Name = "New name";
            }

            var again = await Docs.Post(mileVio, "download", document, 1);

            string newPath = (string)again["value"];
            Assert.Equal(Path.Combine(Docs.Folder(mileVio), $"New name {document.DocId} v1.txt"), newPath);
            // The renamed download must move the copy, not leave the old-named file beside the new
            // one.
            Assert.False(File.Exists(oldPath));
            Assert.Equal("renamed text", File.ReadAllText(newPath));
            // Exactly one tracked entry may remain for the envelope id, and it must point at the
            // new name.
            var tracked = (await Docs.List(mileVio)).Where(d => (string)d["EnvId"] == document.EnvId).ToList();
            Assert.Equal(newPath, (string)Assert.Single(tracked)["Location"]);
        }

        [Fact]
        public async Task ACopyChangedHereAndOnTheServiceIsMovedAsideAndTheServiceVersionDownloaded()
        {
            var document = Docs.Add(mileVio, "Plan.txt", "plan");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];
            Docs.EditLocally(path, "plan, edited here");
            // Now both sides changed since the download, which is the case where the local copy is
            // set aside.
            Docs.ChangeOnService(document, 1, "plan, edited elsewhere");

            var again = await Docs.Post(mileVio, "download", document, 1);

            Assert.True((bool)again["success"]);
            // The same path now holds the service's text, while the local edit survives in a
            // sibling file with ".old" appended.
            Assert.Equal(path, (string)again["value"]);
            Assert.Equal("plan, edited elsewhere", File.ReadAllText(path));
            Assert.Equal("plan, edited here", File.ReadAllText(path + ".old"));
            // After the conflict download, a further local edit is expected to upload as the same
            // version. In other words, the newly fetched service state is now the baseline, not
            // the older one.
            Docs.EditLocally(path, "plan, edited again");
            Assert.False((bool)(await Docs.Post(mileVio, "upload", document, 1))["newver"]);
        }

        // ------------------------------------------------------------------ upload

        [Fact]
        public async Task UploadSendsAChangedCopyAsTheSameVersion()
        {
            var document = Docs.Add(mileVio, "Report.txt", "report v1", "report v2");
            string path = (string)(await Docs.Post(mileVio, "download", document, 2))["value"];
            // Uploading a copy that has not changed is still expected to succeed.
            var unchanged = await Docs.Post(mileVio, "upload", document, 2);
            Assert.True((bool)unchanged["success"]);
            Docs.EditLocally(path, "report v2, edited");

            // Local change only, so the upload replaces version 2 in place rather than adding a
            // version.
            var answer = await Docs.Post(mileVio, "upload", document, 2);

            Assert.True((bool)answer["success"]);
            Assert.Equal(2, (int)answer["version"]);
            Assert.False((bool)answer["newver"]);
            // The assertions read the StoredDocument itself, where the upload landed.
            Assert.Equal("report v2, edited", document.Version(2).Text);
            Assert.Equal(2, document.Versions.Count);
            // The lastmodtime route reports NeedsUpload. Right after an upload the copy and the
            // service must agree.
            var modified = await Docs.Get(mileVio, $"{Docs.Url(document.EnvId)}|1|2/lastmodtime");
            Assert.False((bool)modified["NeedsUpload"]);
        }

        [Fact]
        public async Task UploadAsANewVersionMovesTheCopyToTheNewVersion()
        {
            var document = Docs.Add(mileVio, "Memo.txt", "memo v1");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];
            Docs.EditLocally(path, "memo v2");

            // newver asks for a new version. The description and verName given here must appear on
            // the version that is created.
            var answer = await Docs.Post(mileVio, "upload", document, 1, new() { ["newver"] = "true", ["description"] = "second go", ["verName"] = "Second" });

            Assert.True((bool)answer["success"]);
            Assert.Equal(2, (int)answer["version"]);
            Assert.Equal("memo v1", document.Version(1).Text);
            Assert.Equal("memo v2", document.Version(2).Text);
            Assert.Equal("second go", document.Version(2).Description);
            Assert.Equal("Second", document.Version(2).VerName);
            // The copy is expected to move from the v1 name to the v2 name, with the tracked entry
            // following it.
            string newPath = Path.Combine(Docs.Folder(mileVio), $"Memo {document.DocId} v2.txt");
            Assert.False(File.Exists(path));
            Assert.Equal("memo v2", File.ReadAllText(newPath));
            var tracked = Assert.Single((await Docs.List(mileVio)).Where(d => (string)d["EnvId"] == document.EnvId));
            Assert.Equal(2, (int)tracked["Version"]);
            Assert.Equal(newPath, (string)tracked["Location"]);
        }

        [Fact]
        public async Task UploadOfAVersionThatChangedOnTheServiceGoesUpAsANewVersion()
        {
            var document = Docs.Add(mileVio, "Brief.txt", "brief v1");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];
            Docs.EditLocally(path, "brief, edited here");
            Docs.ChangeOnService(document, 1, "brief, edited elsewhere");

            // No newver field is sent, yet the service version changed after the download. The
            // expected result is a new version 2 holding the local text, while version 1 keeps the
            // service's text.
            var answer = await Docs.Post(mileVio, "upload", document, 1);

            Assert.True((bool)answer["success"]);
            Assert.True((bool)answer["newver"]);
            Assert.Equal(2, (int)answer["version"]);
            Assert.Equal("brief, edited elsewhere", document.Version(1).Text);
            Assert.Equal("brief, edited here", document.Version(2).Text);
            var tracked = Assert.Single((await Docs.List(mileVio)).Where(d => (string)d["EnvId"] == document.EnvId));
            Assert.Equal(2, (int)tracked["Version"]);
            // The tracked copy for version 2 must hold the text that was edited here.
            Assert.Equal("brief, edited here", File.ReadAllText((string)tracked["Location"]));
            var modified = await Docs.Get(mileVio, $"{Docs.Url(document.EnvId)}|1|2/lastmodtime");
            Assert.False((bool)modified["NeedsUpload"]);
        }

        [Fact]
        public async Task UploadOfAVersionRemovedOnTheServiceGoesUpAsANewVersion()
        {
            var document = Docs.Add(mileVio, "Note.txt", "note v1", "note v2");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];
            Docs.EditLocally(path, "note, edited here");
            lock (document)
            {
                // Only version 2 remains after this.
                document.Versions.RemoveAll(v => v.Number == 1);
            }

            // Version 1 is gone, so the upload is expected to become a new version. It is numbered
            // 3, one past the highest remaining number 2, not 2 again.
            var answer = await Docs.Post(mileVio, "upload", document, 1);

            Assert.True((bool)answer["success"]);
            Assert.Equal(3, (int)answer["version"]);
            Assert.Equal("note, edited here", document.Version(3).Text);
        }

        [Fact]
        public async Task UploadWithALocationAssociatesACreatedFileWithTheDocument()
        {
            // createfile answers the path of a new blank file in "file". This Post overload adds
            // the action to the given form.
            var created = await Docs.Post(mileVio, "createfile", new() { ["ext"] = "txt", ["name"] = "Letter" });
            string file = (string)created["file"];
            File.WriteAllText(file, "letter written here");
            DateTime written = File.GetLastWriteTimeUtc(file);
            // The web page made the document in the service first; the file becomes its first version.
            var document = Docs.Add(mileVio, "Letter.txt");

            // location names a file outside the tracked copies, and uploading it makes that file
            // version 1.
            var answer = await Docs.Post(mileVio, "upload", document, 1, new() { ["location"] = file });

            Assert.True((bool)answer["success"]);
            Assert.Equal(1, (int)answer["version"]);
            Assert.Equal("letter written here", document.Version(1).Text);
            // The document's modified time must equal the file's write time once sub-millisecond
            // ticks are dropped from both.
            Assert.Equal(written.TrimToMilliseconds(), document.Modified.TrimToMilliseconds());
            string path = Path.Combine(Docs.Folder(mileVio), $"Letter {document.DocId} v1.txt");
            // The file is moved, not copied: it leaves its created path for the usual copy name.
            Assert.False(File.Exists(file));
            Assert.Equal("letter written here", File.ReadAllText(path));
            var info = await Docs.Get(mileVio, $"{Docs.Url(document.EnvId)}|1|1");
            Assert.Equal(path, (string)info["Location"]);

            // An upload from a location with the .exe extension is expected to answer success
            // false.
            string tool = Path.Combine(mileVio.Home, "Tool.exe");
            File.WriteAllText(tool, "tool");
            Assert.False((bool)(await Docs.Post(mileVio, "upload", Docs.Add(mileVio, "Tool.exe"), 1, new() { ["location"] = tool }))["success"]);
        }

        // ------------------------------------------------------------------ open

        [Fact]
        public async Task OpenForEditingStartsTheDefaultProgramOnAWritableCopy()
        {
            var document = Docs.Add(mileVio, "Edit me.txt", "edit me");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];

            // openMode "2" is the editing mode here, and "1" is read-only in the next test.
            var answer = await Docs.Post(mileVio, "open", document, 1, new() { ["openMode"] = "2" });

            Assert.True((bool)answer["success"]);
            // Polls the record of opened paths for up to 10 seconds, so the check does not depend
            // on the launch having finished when the response arrives.
            await Docs.Eventually(() => Docs.Opened(mileVio).Contains(path));
            Assert.False(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
            var info = await Docs.Get(mileVio, $"{Docs.Url(document.EnvId)}|1|1");
            Assert.False((bool)info["ReadOnly"]);
            // The recorded open time must be recent, within the last minute in UTC.
            Assert.True((DateTime)info["Opened"] > DateTime.UtcNow.AddMinutes(-1));
        }

        [Fact]
        public async Task OpenReadOnlyStartsTheDefaultProgramOnAReadOnlyCopy()
        {
            var document = Docs.Add(mileVio, "Read me.txt", "read me");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];

            var answer = await Docs.Post(mileVio, "open", document, 1, new() { ["openMode"] = "1" });

            Assert.True((bool)answer["success"]);
            await Docs.Eventually(() => Docs.Opened(mileVio).Contains(path));
            // The read-only mode is expected to set the ReadOnly attribute on the copy itself.
            Assert.True(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
            var info = await Docs.Get(mileVio, $"{Docs.Url(document.EnvId)}|1|1");
            Assert.True((bool)info["ReadOnly"]);
        }

        [Fact]
        public async Task OpenOfADocumentThatWasNotDownloadedFails()
        {
            var document = Docs.Add(mileVio, "Not here.txt", "not here");

            // Uses Send instead of Post, because Post's Read would fail on the expected 500.
            var answer = await Docs.Send(mileVio, HttpMethod.Post, "/document", Docs.Form("open", document, 1, new() { ["openMode"] = "1" }));

            Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
        }

        // ------------------------------------------------------------------ list, info, isopen, opentime, lastmodtime, size

        [Fact]
        public async Task TheQueriesAnswerFromTheDownloadedCopy()
        {
            var document = Docs.Add(mileVio, "Figures.txt", "figures", "figures, second version");
            string path = (string)(await Docs.Post(mileVio, "download", document, 2))["value"];
            // The encoded envelope id, so its ':' characters stay inside one route segment.
            string id = Docs.Url(document.EnvId);

            // Route "{id}|1|2" means document number 1, version 2. The info object carries the
            // copy's location and the stored document's attributes.
            var info = await Docs.Get(mileVio, $"{id}|1|2");
            Assert.Equal(path, (string)info["Location"]);
            Assert.Equal("Figures", (string)info["Info"]["Attributes"]["Name"]);
            Assert.Equal(document.DocId, (string)info["Info"]["DocId"]);

            var size = await Docs.Get(mileVio, $"{id}|1|2/size");
            // The text is ASCII, so its character count equals the file's byte count.
            Assert.Equal("figures, second version".Length, (long)size["size"]);
            // The web pages write envelope ids with '/': encoded, it stays within the route's {doc}.
            size = await Docs.Get(mileVio, $"{Docs.Url(document.EnvId.Replace(':', '/'))}|1|2/size");
            Assert.Equal("figures, second version".Length, (long)size["size"]);

            var open = await Docs.Get(mileVio, $"{id}|1|2/isopen");
            Assert.False((bool)open["IsOpen"]);
            // Opening with FileShare.None holds an exclusive handle, which the isopen route must
            // detect while the using block lasts.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                open = await Docs.Get(mileVio, $"{id}|1|2/isopen");
                Assert.True((bool)open["IsOpen"]);
            }

            var opened = await Docs.Get(mileVio, $"{id}|1|2/opentime");
            // The times reported must be exactly the file system's UTC times for the copy.
            Assert.Equal(File.GetLastAccessTimeUtc(path), (DateTime)opened["LastAccessed"]);

            var modified = await Docs.Get(mileVio, $"{id}|1|2/lastmodtime");
            Assert.Equal(File.GetLastWriteTimeUtc(path), (DateTime)modified["LastModified"]);
            Assert.False((bool)modified["NeedsUpload"]);
            Docs.EditLocally(path, "figures, edited here");
            modified = await Docs.Get(mileVio, $"{id}|1|2/lastmodtime");
            Assert.Equal(File.GetLastWriteTimeUtc(path), (DateTime)modified["LastModified"]);
            Assert.True((bool)modified["NeedsUpload"]);

            // Version 7 does not exist, so the size query is expected to fail with 500.
            var unknown = await Docs.Send(mileVio, HttpMethod.Get, $"/document/{id}|1|7/size");
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        }

        // ------------------------------------------------------------------ forget, forgetpaths

        [Fact]
        public async Task ForgetDropsTheDocumentFromTheListAndLeavesTheFile()
        {
            var document = Docs.Add(mileVio, "Forget me.txt", "forget me");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];

            // Forget only stops tracking. The file must stay on disk.
            var answer = await Docs.Post(mileVio, "forget", document, 1);

            Assert.True((bool)answer["success"]);
            Assert.True(File.Exists(path));
            Assert.DoesNotContain(await Docs.List(mileVio), d => (string)d["EnvId"] == document.EnvId);
            // Forgetting a document that is no longer tracked still answers success.
            Assert.True((bool)(await Docs.Post(mileVio, "forget", document, 1))["success"]);
        }

        [Fact]
        public async Task ForgetPathsDropsEachDocumentNamed()
        {
            var first = Docs.Add(mileVio, "Path one.txt", "one");
            var second = Docs.Add(mileVio, "Path two.txt", "two");
            var kept = Docs.Add(mileVio, "Path kept.txt", "kept");
            foreach (var document in new[] { first, second, kept })
            {
                await Docs.Post(mileVio, "download", document, 1);
            }

            // The web pages write envelope ids with '/'.
            string body = new JObject { ["files"] = new JArray($"{first.EnvId.Replace(':', '/')}|1|1", $"{second.EnvId}|1|1") }.ToString();
            // forgetpaths takes a JSON body of "{envId}|{docNum}|{version}" strings and answers
            // "result", not "success".
            var answer = await Docs.SendJson(mileVio, "/document/forgetpaths", body);

            Assert.True((bool)JObject.Parse(await answer.Content.ReadAsStringAsync())["result"]);
            var list = await Docs.List(mileVio);
            Assert.DoesNotContain(list, d => (string)d["EnvId"] == first.EnvId || (string)d["EnvId"] == second.EnvId);
            // Documents not named in the list must stay tracked.
            Assert.Contains(list, d => (string)d["EnvId"] == kept.EnvId);
        }

        // ------------------------------------------------------------------ delete

        [Fact]
        public async Task DeleteRemovesTheCopyOfADocumentThatIsNotEchoed()
        {
            // Echo is false, so deleting should remove the copy outright.
            var document = Docs.Add(mileVio, new StoredDocument { Name = "Delete me", Extension = "txt", Echo = false, Versions = { new StoredVersion { Text = "delete me" } } });
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];

            var answer = await Docs.Send(mileVio, HttpMethod.Delete, $"/document/{Docs.Url(document.EnvId)}|1|1");

            Assert.True((bool)JObject.Parse(await answer.Content.ReadAsStringAsync())["success"]);
            Assert.False(File.Exists(path));
            Assert.DoesNotContain(await Docs.List(mileVio), d => (string)d["EnvId"] == document.EnvId);
        }

        [Fact]
        public async Task DeleteOfAnEchoedDocumentKeepsTheCopyAsAnEcho()
        {
            // The fileName overload of Add sets Echo true, which is the case where delete keeps
            // the file.
            var document = Docs.Add(mileVio, "Echo me.txt", "echo me");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];

            var answer = await Docs.Send(mileVio, HttpMethod.Delete, $"/document/{Docs.Url(document.EnvId)}|1|1");

            Assert.True((bool)JObject.Parse(await answer.Content.ReadAsStringAsync())["success"]);
            Assert.Equal("echo me", File.ReadAllText(path));
            var tracked = Assert.Single((await Docs.List(mileVio)).Where(d => (string)d["EnvId"] == document.EnvId));
            // The kept copy stays in the list, now flagged as Echoed.
            Assert.True((bool)tracked["Echoed"]);
        }

        [Fact]
        public async Task DeleteOfAnAttachmentRemovesItsCopy()
        {
            var document = Docs.Add(mileVio, new StoredDocument
            {
                Name = "With attachment", Extension = "txt",
                Versions = { new StoredVersion { Text = "v1", Attachments = { new StoredAttachment { Id = "att-1", Name = "Annex", Ext = "txt", Text = "annex" } } } },
            });
            string path = (string)(await Docs.Post(mileVio, "download", document, 1, new() { ["attachmentId"] = "att-1" }))["value"];

            // The DELETE route for an attachment uses the same "/{attachmentId}" segment as the
            // isopen route.
            var answer = await Docs.Send(mileVio, HttpMethod.Delete, $"/document/{Docs.Url(document.EnvId)}/att-1|1|1");

            Assert.True((bool)JObject.Parse(await answer.Content.ReadAsStringAsync())["success"]);
            Assert.False(File.Exists(path));
        }

        // ------------------------------------------------------------------ print, createfile, selectforimport, email, filetypes

        [Fact]
        public async Task PrintHandsTheCopyToThePrinter()
        {
            var document = Docs.Add(mileVio, "Print me.txt", "print me");
            string path = (string)(await Docs.Post(mileVio, "download", document, 1))["value"];

            // Three copies are asked for, and batch is false.
            var answer = await Docs.Post(mileVio, "print", document, 1, new() { ["copies"] = "3", ["batch"] = "false" });

            Assert.True((bool)answer["success"]);
            // Each print job is left as a JSON file in the Printer folder. Exactly one job must
            // name this copy.
            var job = Directory.GetFiles(Path.Combine(Docs.MacHost(mileVio), "Printer"))
                .Select(f => JObject.Parse(File.ReadAllText(f)))
                .Single(j => (string)j["file"] == path);
            Assert.Equal(3, (int)job["copies"]);

            // Printing a document that was never downloaded is expected to answer success false
            // with a 2xx status.
            var missing = await Docs.Post(mileVio, "print", Docs.Add(mileVio, "Not downloaded.txt", "x"), 1, new() { ["copies"] = "1" });
            Assert.False((bool)missing["success"]);
        }

        [Fact]
        public async Task CreateFileCopiesTheBlankTemplateUnderAFreeName()
        {
            var first = await Docs.Post(mileVio, "createfile", new() { ["ext"] = "docx", ["name"] = "Blank memo" });
            // The extension is given with a leading dot this time, and it must be treated like
            // "docx".
            var second = await Docs.Post(mileVio, "createfile", new() { ["ext"] = ".docx", ["name"] = "Blank memo" });

            Assert.Equal(Path.Combine(Docs.Folder(mileVio), "Blank memo.docx"), (string)first["file"]);
            // The name is taken, so the next free name adds "(1)" before the extension.
            Assert.Equal(Path.Combine(Docs.Folder(mileVio), "Blank memo(1).docx"), (string)second["file"]);
            // Both files must be byte-for-byte copies of the template shipped in the test output's
            // Templates folder.
            byte[] template = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Templates", "Blank.docx"));
            Assert.Equal(template, File.ReadAllBytes((string)first["file"]));
            Assert.Equal(template, File.ReadAllBytes((string)second["file"]));

            var unknown = await Docs.Post(mileVio, "createfile", new() { ["ext"] = "xyz", ["name"] = "Nothing" });
            // An extension without a template gives this message instead of a file.
            Assert.Equal("The file wasn't created", (string)unknown["message"]);
        }

        [Fact]
        public async Task SelectForImportAnswersThePathsChosenInTheFileDialog()
        {
            string folder = Directory.CreateTempSubdirectory("milevio-import-").FullName;
            string one = Path.Combine(folder, "one.txt");
            string two = Path.Combine(folder, "two.txt");
            File.WriteAllText(one, "1");
            File.WriteAllText(two, "22");
            // Queues three dialog answers, used in order by the three posts below: two files, one
            // file, then none, which stands for a cancelled dialog.
            FileDialog.Enqueue(one, two);
            FileDialog.Enqueue(one);
            FileDialog.Enqueue();

            // With jsonFormat set, each entry is an object with path and fileSize. Without it,
            // each entry is a plain path string.
            var withSizes = JArray.Parse(await (await mileVio.Send(HttpMethod.Post, "/document", new Dictionary<string, string> { ["action"] = "selectforimport", ["jsonFormat"] = "true" })).Content.ReadAsStringAsync());
            var paths = JArray.Parse(await (await mileVio.Send(HttpMethod.Post, "/document", new Dictionary<string, string> { ["action"] = "selectforimport" })).Content.ReadAsStringAsync());
            var cancelled = JArray.Parse(await (await mileVio.Send(HttpMethod.Post, "/document", new Dictionary<string, string> { ["action"] = "selectforimport" })).Content.ReadAsStringAsync());

            Assert.Equal(new[] { one, two }, withSizes.Select(p => (string)p["path"]));
            // The sizes are the byte lengths of "1" and "22".
            Assert.Equal(new long[] { 1, 2 }, withSizes.Select(p => (long)p["fileSize"]));
            Assert.Equal(new[] { one }, paths.Select(p => (string)p));
            Assert.Empty(cancelled);
        }

        [Fact]
        public async Task EmailWritesAMessageWithTheCopiesNamedByTheCabinetsPattern()
        {
            var document = Docs.Add(mileVio, new StoredDocument
            {
                Name = "Agreement", Extension = "txt",
                Versions =
                {
                    new StoredVersion { Text = "agreement v1" },
                    new StoredVersion { Text = "agreement v2", VerName = "Signed", Attachments = { new StoredAttachment { Id = "sig-2", Name = "Signatures", Ext = "txt", Text = "signatures" } } },
                },
            });
            // Both the version copy and its attachment copy are downloaded before the e-mail
            // request asks for them.
            await Docs.Post(mileVio, "download", document, 2);
            await Docs.Post(mileVio, "download", document, 2, new() { ["attachmentId"] = "sig-2" });
            // The DocId makes the subject unique, so the message can be found among every .eml
            // file in the folder.
            string subject = "Agreement " + document.DocId;
            var body = new JObject
            {
                ["documents"] = new JArray(
                    new JObject { ["envId"] = document.EnvId, ["docNum"] = 1, ["version"] = 2 },
                    new JObject { ["envId"] = document.EnvId, ["docNum"] = 1, ["version"] = 2, ["attachmentId"] = "sig-2" }),
                ["to"] = new JArray("one@example.test", "two@example.test"),
                ["subject"] = subject,
                ["plain"] = "Please sign.",
                ["html"] = "<p>Please sign.</p>",
            };

            var answer = JObject.Parse(await (await Docs.SendJson(mileVio, "/document/email", body.ToString())).Content.ReadAsStringAsync());

            Assert.True((bool)answer["success"]);
            // Unfolds header lines, where a CRLF followed by a space continues the header, so long
            // attachment name parameters can be matched as one string.
            string message = Directory.GetFiles(Path.Combine(Docs.MacHost(mileVio), "Mail"), "*.eml")
                .Select(f => File.ReadAllText(f).Replace("\r\n ", " "))
                .Single(m => m.Contains(subject));
            Assert.Contains("one@example.test", message);
            Assert.Contains("two@example.test", message);
            // Names in the e-mail follow a different pattern from the copies on disk: "{Name}
            // ({DocId} v2.0)", with the attachment id before the version for attachments.
            Assert.Contains($"name=\"Agreement ({document.DocId} v2.0).txt\"", message);
            Assert.Contains($"name=\"Signatures ({document.DocId} sig-2 v2.0).txt\"", message);
            // The message bodies are matched as base64 of the UTF-8 text, which is how the
            // attachments are expected to be encoded.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("agreement v2")), message);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("signatures")), message);
        }

        [Fact]
        public async Task FileTypesAnswersTheTypesThatCanBeCreated()
        {
            var types = JArray.Parse(await (await mileVio.Send(HttpMethod.Get, "/document/filetypes")).Content.ReadAsStringAsync());

            // Newtonsoft serializes a Tuple's fields as Item1 and Item2. Here Item1 is the
            // extension, and the order of the six types matters.
            Assert.Equal(new[] { ".docx", ".xlsx", ".pptx", ".txt", ".pages", ".rtf" }, types.Select(t => (string)t["Item1"]));
            Assert.Equal("Word.Document", (string)types[0]["Item2"]);
        }
    }

    /// <summary>
    /// What the document tests share: documents of their own in the stand-in service, the requests of the web pages,
    /// local edits and changes made elsewhere.
    /// </summary>
    internal static class Docs
    {
        /// <summary>
        /// Shared by all tests. It is incremented with Interlocked, so concurrent Add calls each
        /// get a different n.
        /// </summary>
        private static int count;

        /// <summary>A document with one version per text (echo allowed).</summary>
        public static StoredDocument Add(MileVioFixture mileVio, string fileName, params string[] versionTexts) =>
            Add(mileVio, new StoredDocument
            {
                Name = Path.GetFileNameWithoutExtension(fileName),
                Extension = Path.GetExtension(fileName),
                Echo = true,
                Versions = versionTexts.Select(t => new StoredVersion { Text = t }).ToList(),
            });

        /// <summary>Stores the document under an envelope id and document id of its own, in the stand-in cabinet.</summary>
        public static StoredDocument Add(MileVioFixture mileVio, StoredDocument document)
        {
            // Every call consumes one n, even when the caller already set both ids.
            int n = Interlocked.Increment(ref count);
            // Each ??= keeps a value the caller set. For n = 1 the defaults are the envelope id
            // ":Q12:t:e:s:t:~300001.nev" and the DocId "7000-0000-0001", as D4 pads n to four
            // digits.
            document.EnvId ??= $":Q12:t:e:s:t:~{300000 + n}.nev";
            document.DocId ??= $"7000-0000-{n:D4}";
            document.CabinetGuid ??= "NG-CAB001";
            document.CreatedBy ??= "Test User";
            document.CreatedByGuid ??= mileVio.UserId;
            // Returns what the state's AddDocument returns, and the tests then use that instance.
            return mileVio.State.AddDocument(document);
        }

        /// <summary>Another workstation saved the version: new content and modified time on the service.</summary>
        public static void ChangeOnService(StoredDocument document, int version, string text)
        {
            // Held so that the text and the two modified times change together.
            lock (document)
            {
                var stored = document.Version(version);
                stored.Text = text;
                stored.Modified = ServiceState.Now();
                // The document's modified time follows the version's, so the service reports the
                // document as changed as well.
                document.Modified = stored.Modified;
            }
        }

        /// <summary>An app saves the copy here, in a later second than it was written (times are compared to the second).</summary>
        public static void EditLocally(string path, string text)
        {
            // The wait ends 1.2 s after the start of the second the copy was written in. For a
            // write at 10:00:05.300, that means waiting until 10:00:06.200, so the new write lands
            // in a later second.
            DateTime written = File.GetLastWriteTimeUtc(path);
            // (a margin past the second: the file system stamps writes with a coarser clock than DateTime.UtcNow)
            while (DateTime.UtcNow < written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond)).AddSeconds(1.2))
            {
                Thread.Sleep(50);
            }

            // Clears ReadOnly, which a read-only open sets on the copy. Otherwise
            // File.WriteAllText would throw UnauthorizedAccessException.
            File.SetAttributes(path, FileAttributes.Normal);
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Builds the form that names a document by envelope id, document number and version.
        /// Fields in more are added after these and override any of the same name.
        /// </summary>
        public static Dictionary<string, string> Form(string action, StoredDocument document, int version, Dictionary<string, string> more = null)
        {
            var form = new Dictionary<string, string> { ["action"] = action, ["doc"] = document.EnvId, ["num"] = document.DocNum.ToString(), ["ver"] = version.ToString() };
            foreach (var field in more ?? new())
            {
                form[field.Key] = field.Value;
            }

            return form;
        }

        /// <summary>
        /// Read asserts a 2xx status before parsing, so a failing action stops the test here.
        /// </summary>
        public static Task<JObject> Post(MileVioFixture mileVio, string action, StoredDocument document, int version, Dictionary<string, string> more = null) =>
            Read(mileVio.Send(HttpMethod.Post, "/document", Form(action, document, version, more)));

        /// <summary>
        /// Writes action into the caller's dictionary, which the caller sees afterwards.
        /// </summary>
        public static Task<JObject> Post(MileVioFixture mileVio, string action, Dictionary<string, string> form)
        {
            form["action"] = action;
            return Read(mileVio.Send(HttpMethod.Post, "/document", form));
        }

        /// <summary>
        /// The route is appended as given, so the caller must encode the envelope id first, as Url
        /// does.
        /// </summary>
        public static Task<JObject> Get(MileVioFixture mileVio, string route) => Read(mileVio.Send(HttpMethod.Get, "/document/" + route));

        /// <summary>
        /// Returns the raw response with no status check, for tests that expect an error status.
        /// </summary>
        public static Task<HttpResponseMessage> Send(MileVioFixture mileVio, HttpMethod method, string path, Dictionary<string, string> form = null) =>
            mileVio.Send(method, path, form);

        /// <summary>A POST with a JSON body, as the web pages send the e-mail and forget-paths requests.</summary>
        public static Task<HttpResponseMessage> SendJson(MileVioFixture mileVio, string path, string json)
        {
            // This path bypasses mileVio.Send, so the identity headers are added by hand.
            // TryAddWithoutValidation skips the header format checks.
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("User", mileVio.UserId);
            request.Headers.TryAddWithoutValidation("Api-Host", MileVioFixture.ApiHost);
            request.Headers.TryAddWithoutValidation("Access-Token", "token");
            return mileVio.Client.SendAsync(request);
        }

        /// <summary>
        /// Casts every element to JObject, so a list entry that is not an object makes the cast
        /// throw.
        /// </summary>
        public static async Task<List<JObject>> List(MileVioFixture mileVio) =>
            JArray.Parse(await (await mileVio.Send(HttpMethod.Get, "/document")).Content.ReadAsStringAsync()).Cast<JObject>().ToList();

        /// <summary>A document id as a route segment (URL-encoded).</summary>
        public static string Url(string envId) => Uri.EscapeDataString(envId);

        /// <summary>The signed-in user's folder of the ZentaNor API host, where copies are kept.</summary>
        public static string Folder(MileVioFixture mileVio) => Path.Combine(mileVio.Settings.GetFileStorageLocation(), "api.localhost", mileVio.UserId);

        /// <summary>Where the MacHost stand-ins leave what they did.</summary>
        public static string MacHost(MileVioFixture mileVio) => Path.Combine(mileVio.Home, ".config", "mileVio", "MacHost");

        /// <summary>The paths the host's default program (stubs/MacHost/xdg-open) was asked to open.</summary>
        public static string[] Opened(MileVioFixture mileVio)
        {
            // The file holds one opened path per line. Until anything has been opened it does not
            // exist, and the result is empty.
            string file = Path.Combine(MacHost(mileVio), "opened.txt");
            return File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();
        }

        /// <summary>
        /// Wraps a synchronous condition for the async version.
        /// </summary>
        public static Task Eventually(Func<bool> condition, int seconds = 10) => Eventually(() => Task.FromResult(condition()), seconds);

        public static async Task Eventually(Func<Task<bool>> condition, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline, so a condition that holds on its last
            // check still passes.
            while (!await condition())
            {
                // Fails the test once the deadline has passed, with the condition checked about
                // every 100 ms until then.
                Assert.True(DateTime.UtcNow < until, "the condition did not hold in time");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Drops ticks below a millisecond and keeps the Kind. For example, ticks ending in
        /// ...12345 lose 2345, since 12345 % 10000 = 2345.
        /// </summary>
        public static DateTime TrimToMilliseconds(this DateTime time) => new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, time.Kind);

        private static async Task<JObject> Read(Task<HttpResponseMessage> sending)
        {
            // The body is read before the status assertion, so a failure message includes what the
            // server answered.
            var answer = await sending;
            string text = await answer.Content.ReadAsStringAsync();
            Assert.True(answer.IsSuccessStatusCode, $"{(int)answer.StatusCode} {answer.ReasonPhrase}: {text}");
            // Parses the body as a JSON object, so an array body throws here.
            return JObject.Parse(text);
        }
    }
}
