/*
 * Runs the cleaner that a sign-in starts and checks which of this class's local copies it keeps.
 * Copy writes a file and a record into the current user's document list and saves them.
 * SignOutAndIn holds other tests' records aside while the sign-in runs. Left then tells which of
 * the class's own records survive, and Remove deletes the class's files and records in the finally
 * blocks. The second test changes the "echoDays" and "echoing" preferences, which later tests
 * would otherwise read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using callaTix.Models;
using Microsoft.Maui.Storage;
using VallaRel.Models;
using Xunit;
using ZentaNor.MileVio.Contracts.Infrastructure.IoC;
using ZentaNor.MileVio.Contracts.Interfaces;

namespace BackEnd.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one at a time and gives them the same fixture, so these
    /// tests never race over the shared document list or preferences.
    /// </summary>
    [Collection("mileVio")]
    public class CleanerTests
    {
        private readonly MileVioFixture mileVio;
        private readonly IDocumentManager documents = InjectionContainer.Current.Resolve<IDocumentManager>();
        /// <summary>
        /// Copies made by this test instance, in creation order; Left and Remove walk this list.
        /// </summary>
        private readonly List<LocalDocument> mine = new List<LocalDocument>();

        public CleanerTests(MileVioFixture mileVio) => this.mileVio = mileVio;

        [Fact]
        public void SignInDeletesTheEchoedCopiesPastTheEchoDaysThatAreNotOpenAndDropsTheRecordsOfGoneFiles()
        {
            // Ten days is past the default of seven echo days, and five is inside it.
            var old = Copy(1, daysOld: 10);
            var open = Copy(2, daysOld: 10);
            var recent = Copy(3, daysOld: 5);
            var withoutInfo = Copy(4, daysOld: 10, info: false);
            var notEchoed = Copy(5, daysOld: 10, echoed: false);
            var gone = Copy(6, daysOld: 1);
            // The record of this copy stays while its file is gone, so the cleaner must drop the
            // record.
            File.Delete(gone.Location);
            try
            {
                // FileShare.None locks the file, so the cleaner treats it as open and must keep it
                // until the lock is released after the sign-in.
                using (new FileStream(open.Location, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    SignOutAndIn();
                }

                // The expected array follows the order of mine, which Left keeps.
                Assert.Equal(new[] { open, recent, withoutInfo, notEchoed }, Left());
                Assert.False(File.Exists(old.Location));
                Assert.All(Left(), copy => Assert.True(File.Exists(copy.Location)));
                // documents.json in the list's folder is the saved list, so these checks show that
                // the cleaning was also persisted.
                string saved = File.ReadAllText(Path.Combine(documents.GetCurrentDocumentList().Folder, "documents.json"));
                Assert.DoesNotContain(Key(old), saved);
                Assert.DoesNotContain(Key(gone), saved);
                Assert.Contains(Key(recent), saved);
            }
            finally
            {
                Remove();
            }
        }

        [Fact]
        public void TheEchoSettingsAndDlpDecideWhichEchoedCopiesAreKeptButUnsavedChangesAlwaysAre()
        {
            // Three echo days put the five-day-old copy past the limit.
            Preferences.Set("echoDays", 3);
            var pastThreeDays = Copy(1, daysOld: 5);
            var dlp = Copy(2, daysOld: 0, dlp: true);
            var changed = Copy(3, daysOld: 0, dlp: true);
            // written after the download and its upload: later than the file's creation and the version's modified time
            File.SetLastWriteTimeUtc(changed.Location, DateTime.UtcNow.AddMinutes(1));
            var fresh = Copy(4, daysOld: 0);
            var withoutInfo = Copy(5, daysOld: 0, info: false);
            try
            {
                SignOutAndIn();
                Assert.Equal(new[] { changed, fresh, withoutInfo }, Left());
                Assert.False(File.Exists(pastThreeDays.Location) || File.Exists(dlp.Location));

                // With echoing off, even the fresh copy goes, while the copy with changes and the
                // one without info stay.
                Preferences.Set("echoing", false);
                SignOutAndIn();
                Assert.Equal(new[] { changed, withoutInfo }, Left());
                Assert.False(File.Exists(fresh.Location));
            }
            finally
            {
                Preferences.Remove("echoDays");
                Preferences.Remove("echoing");
                Remove();
            }
        }

        /// <summary>
        /// The file's write time and the record's modified time both get the same instant, daysOld
        /// back, so they agree unless a test changes one. With info false the record has no Info.
        /// </summary>
        private LocalDocument Copy(int num, int daysOld, bool echoed = true, bool info = true, bool dlp = false)
        {
            var list = documents.GetCurrentDocumentList();
            DateTime written = DateTime.UtcNow.AddDays(-daysOld);
            var copy = new LocalDocument
            {
                EnvId = ":Q12:cleaner:" + num, DocNum = num, Version = 1, Echoed = echoed, DLPProhibited = dlp,
                Location = Path.Combine(list.Folder, $"cleaner {num}.txt"),
                Info = info ? new DocumentModel { Attributes = new DocumentModel.StandardAttributes { Modified = written } } : null,
            };
            File.WriteAllText(copy.Location, "echo");
            // This is set after the write, because writing stamps the file with the current time.
            File.SetLastWriteTimeUtc(copy.Location, written);
            list.Documents[Key(copy)] = copy;
            documents.Save();
            mine.Add(copy);
            return copy;
        }

        private string Key(LocalDocument copy) => documents.CreateDocumentKey(copy.EnvId, copy.DocNum, copy.Version);

        /// <summary>
        /// Signs out and in again (the sign-in starts the cleaner); the other tests' records are held aside meanwhile.
        /// </summary>
        private void SignOutAndIn()
        {
            // The others are snapshotted into a list so they can be put back after the sign-in has
            // cleaned only this class's copies.
            var others = documents.GetCurrentDocumentList().Documents.Where(record => !mine.Contains(record.Value)).ToList();
            others.ForEach(record => documents.GetCurrentDocumentList().Documents.TryRemove(record.Key, out _));
            mileVio.Controller.LogoutFromZentaNor();
            mileVio.Controller.LoginToZentaNor(false);
            // TryAdd leaves any record that the sign-in recreated under the same key in place.
            others.ForEach(record => documents.GetCurrentDocumentList().Documents.TryAdd(record.Key, record.Value));
        }

        private IEnumerable<LocalDocument> Left() => mine.Where(copy => documents.GetCurrentDocumentList().Documents.ContainsKey(Key(copy)));

        private void Remove()
        {
            var list = documents.GetCurrentDocumentList();
            foreach (var copy in mine)
            {
                list.Documents.TryRemove(Key(copy), out _);
                File.Delete(copy.Location);
            }

            documents.Save();
        }
    }
}
