using callaTix.Models;
using VallaRel;
using VallaRel.Models;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Xml.Xsl;

namespace callaTix
{
    /// <summary>
    /// Tracks documents whose download or echoing is prohibited by DLP rules.
    /// Once such a document is closed, pending changes are uploaded, the document is checked in and the local copy is removed.
    /// </summary>
    public static class DLPManager
    {
        //Used to track open or closed status of documents.
        private static System.Timers.Timer _timer;
        //local document list and api passed in for other functions to 
        //track.
        private static ConcurrentDictionary<string, LocalDocument> _trackingList { get; set; }
        private static LocalDocumentList _localDocumentList;
        private static API _api;
        private static bool _timerIsRunning;
        private static readonly object _timerLock = new object();

        /// <summary>
        /// Safe to call more than once because each piece is created only once. A later call cannot
        /// replace the delegate or the timer that is already set.
        /// </summary>
        public static void InitDLPManager(DeleteDLPDocument delegateMethod)
        {
            if(RemoveDLPDocument == null)
            {
                RemoveDLPDocument = delegateMethod;
            }

            if(_trackingList == null)
            {
                _trackingList = new ConcurrentDictionary<string, LocalDocument>();
            }

            if (_timer == null)
            {
                _timer = new System.Timers.Timer();
                // The interval is in milliseconds, so closure is checked every 5 seconds. With the
                // 2-second delayed add, a document closed right after opening is handled after
                // about 7 seconds.
                _timer.Interval = 5000;
                _timer.Elapsed += AnalyzeDocumentsState;
                // The timer starts with an empty list, so its first tick stops it until a document
                // is added.
                _timer.Enabled = true;
                _timerIsRunning = true;
            }
        }

        public static void StartTrackingChangesIfNeeded(LocalDocument doc, LocalDocumentList localDocList, API api)
        {
            // The caller does not wait for this task. All failures inside are logged by
            // CheckDLPRules and are not passed back.
            new Task(() => { CheckDLPRules(doc, localDocList, api); }).Start();
        }

        public delegate bool DeleteDLPDocument(LocalDocument doc, LocalDocumentList localDocumentList);

        public static DeleteDLPDocument RemoveDLPDocument { get; set; }

        private static void CheckDLPRules(LocalDocument doc, LocalDocumentList localDocList, API api)
        {
          
            //Generic environment repository - drive containing generic cabinet
            string envId = doc.Info.EnvId;
            string envRepo = doc.Info.Locations?.Repositories.FirstOrDefault()?.Guid;

            // If envId is absent, there is no possibility of generating a valid DLP check.
            if(string.IsNullOrEmpty(envId))
            {
                return;
            }

            try
            {
                if(string.IsNullOrEmpty(envRepo))
                {
                    Log.Debug("DLP Manager found missed repository ID, will make a call to get it");
                    ICollection<string> standardMetadata = new List<string>();
                    standardMetadata = standardMetadata.Concat(OptionNames.ToNames(OptionalAttributes.StandardAttributes | OptionalAttributes.StatusAttributes | OptionalAttributes.Versions | OptionalAttributes.Locations)).ToList();
                    // The document id is sent as "DocId|DocNum". Locations is requested so the
                    // repository id can be read from the response.
                    DocumentModel.LocationsModel locationsModel = api.document.GetDocumentInfo($"{doc.Info.DocId}|{doc.Info.DocNum}", standardMetadata, null).Result.Locations;
                    envRepo = locationsModel?.Repositories.FirstOrDefault()?.Guid;
                }

                // Both checks use the same document, version and repository and differ only in the
                // last argument.
                DLPResponse checkDownload = api.dlp.CheckDLPRule(envId, doc.Info.DocNum, doc.Version, envRepo, "06b5b170-603d-41d1-8f44-f785731ed0b7").Result;
                DLPResponse checkEcho = api.dlp.CheckDLPRule(envId, doc.Info.DocNum, doc.Version, envRepo, "e8fe4bef-6408-4048-a108-b2ffd7464908").Result;
                // Tracking starts if either check is refused. Both must be permitted for the
                // document to be left alone.
                if (!checkDownload.IsRulePermittedByDlpAndMip || !checkEcho.IsRulePermittedByDlpAndMip)
                {
                    Log.Debug("{document} DLPManager detected as dlp download or dlp echoing prohibited and start tricking it", doc.Location);
                    StartTrackingDocumentState(doc, localDocList, api);
                    // The add is delayed by 2 seconds, which leaves time to set this flag first.
                    // HandleClosedDocument skips documents without it.
                    doc.DLPProhibited = true;
                    LocalDocumentList.Save();
                }  
            }
            catch(Exception e)
            {
                // Exceptions thrown through .Result arrive wrapped in an AggregateException. When
                // that happens the document is not tracked.
                Log.Error("DLPManager failed to check rules, exeption:" + e.ToString());
            }           
        }

        private static void StartTrackingDocumentState(LocalDocument doc, LocalDocumentList localDocList, API api)
        {
            // These values are stored in shared fields, so the timer uses the latest caller's API
            // and list for every tracked document.
            _api = api;
            _localDocumentList = localDocList;

            //Check if is already tracking and if not, start tracking document
            var documentKey = LocalDocumentList.CreateDocumentKey(doc.EnvId, doc.DocNum, doc.Version);

            // The key combines environment id, document number and version, so each version is
            // tracked separately.
            if (_trackingList.TryGetValue(documentKey, out LocalDocument val))
            {
                Log.Error("Document is already tracking by DLPManager");              
            }
            else
            {
                // Try to add element through a delay, because of sometimes open action is too quicky,
                // and when downloading file and open document again in less than 1 second,
                // dlp manager think that document are already tracked and it will skip it
                Log.Debug("Adding document before delay - key:{key}", documentKey);

                // The duplicate check runs before the delay. If two calls come within 2 seconds,
                // both pass it and TryAdd keeps the first document.
                Task.Run(() => {
                    Thread.Sleep(2000);
                    Log.Debug("Adding document now - key:{key}", documentKey);
                    // This is the same lock the timer tick holds, so the add and the tick's
                    // stop-when-empty decision cannot interleave.
                    lock (_timerLock)
                    {
                        _trackingList.TryAdd(documentKey, doc);

                        if (!_timerIsRunning)
                        {
                            Log.Debug("DLPManager started timer");
                            _timer.Start();
                        }
                    }
                });            
            }
        }

        /// <summary>
        /// Uploads the local file as the current version of the document.
        /// </summary>
        /// <param name="doc">The tracked document whose file is uploaded.</param>
        /// <param name="api">The API used for the upload.</param>
        /// <returns>False if the upload failed, otherwise true.</returns>
        private static async Task<Boolean> HandleUnsavedChanges(LocalDocument doc, API api)
        {
            bool contentServerSupported = doc.Info.Status?.ContentServerSupported ?? false;
            // With no new version requested, the upload replaces the contents of the tracked
            // version.
            bool newVersion = false;
            int version = doc.Version;
            string envID = doc.EnvId;

            // Read the file.
            try
            {
                // Opening fails if another process still holds the file for writing. That failure
                // leads to a false result.
                using (FileStream stream = new FileStream(doc.Location, FileMode.Open, FileAccess.Read))
                {
                    await api.document.PutDocument(stream, envID, version, newVersion, null, contentServerSupported);
                    Log.Debug("DLPManager uploaded unsaved changes to the web");
                }
            }
            catch (Exception e)
            {
                // Upload failed
                Log.Debug("DLPManager failed to upload changes before deleting in document: {document}", doc.Location);
                Log.Debug(e.ToString());
                // A false result makes HandleClosedDocument track the document again, so the
                // upload is retried on a later tick.
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// This function is called when the timer hits its Elapsed event. It checks to see if any of the Documents that have been given to the DLPManager for
        /// tracking are still open. Closed documents are taken off the list and handed to HandleClosedDocument. When no documents are tracked, the timer is stopped.
        /// </summary>
        private static void AnalyzeDocumentsState(Object source, ElapsedEventArgs e)
        {
            lock (_timerLock)
            {
                // A stopped timer restarts only when StartTrackingDocumentState adds a document.
                if(_trackingList.Count == 0)
                {
                    _timer.Stop();
                    _timerIsRunning = false;
                    Log.Debug("DLPManager stoped timer, there is no documents to track");
                    return;
                }
            }

            // The loop runs over a snapshot, so documents added during this pass wait for the next
            // tick.
            ConcurrentDictionary<string, LocalDocument> newCopy = new ConcurrentDictionary<string, LocalDocument>();
            foreach (KeyValuePair<string, LocalDocument> pair in _trackingList)
            {
                newCopy.TryAdd(pair.Key, pair.Value);
            }

            foreach (KeyValuePair<string, LocalDocument> pair in newCopy)
            {
                LocalDocument doc = pair.Value;
                // Elapsed handlers can overlap on pool threads. Only the tick whose TryRemove
                // succeeds handles the document, so it is never handled twice.
                if (!DocumentFunctions.FileIsOpen(doc.Location) && _trackingList.TryRemove(pair.Key, out _))
                {
                    // This call is not awaited, so one slow upload does not hold up the other
                    // documents.
                    HandleClosedDocument(doc, _api, _localDocumentList);
                }
            }
        }

        private static async void HandleClosedDocument(LocalDocument document, API api, LocalDocumentList localDocList)
        {  
            Log.Debug("DLPManager successfully detected document close {document} ", document.Location);

            // Nothing to do if the file is gone or not restricted by DLP
            if (!File.Exists(document.Location) || !document.DLPProhibited)
            {
                Log.Debug("DLPManager stopped tracking a file that is gone or not restricted by DLP");
                return;
            }

            // Starts as true so that documents with nothing to upload still go on to check-in and
            // removal.
            bool uploaded = true;

            if (DocumentFunctions.NeedsUpload(document))
            {
                Log.Debug("DLPManager found unsaved changes to upload in document: {document} ", document.Location);
                uploaded = await HandleUnsavedChanges(document, api);
            }

            if (!uploaded)
            {
                Log.Debug("DLPManager failed to upload changes and skiped delete of DLP file: {document} ", document.Location);
                // Re-tracking keeps the local file until an upload succeeds.
                StartTrackingDocumentState(document, localDocList, api);
                return;
            }
                    
            if (!document.ReadOnly)
            {
                // Check in the document because it was opened for editing.
                try
                {
                    // If check-in fails, the failure is only logged and the document is still
                    // removed.
                    await api.document.CheckInDocument(document.EnvId);
                    Log.Debug("DLPManager checked in document before deleting from echo folder");
                }
                catch(Exception e)
                {
                    Log.Debug("DLPManager failed to checkin in document before deleting from echo folder");
                    Log.Debug(e.ToString());
                }
            }

            //Remove document after all process
            RemoveDLPDocument(document, localDocList);
        }
    }   // End of class DLPManager  
}
