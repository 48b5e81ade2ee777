/*
 * Periodically deletes echoed local document copies and drops records whose files are gone from
 * disk, keeping the document manager's list in step. Start runs one pass at once and then one per
 * timer tick. Each pass copies the current list, walks the original, removes entries from the
 * copy, and saves the copy only when its count changed. Deletion is skipped while an echo period
 * is still running, while the file seems to hold unsaved edits, or while it is open. Stop and
 * Dispose both release the timer.
 */
using Microsoft.Extensions.Logging;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Contracts.Interfaces;
using callaTix.Models;
using ZentaNor.MileVio.ServerHost.Helpers.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Timers;

namespace ZentaNor.MileVio.ServerHost.Helpers
{
    public sealed class FileStorageLocationCleaner : IFileStorageLocationCleaner
    {
        private const int FileStorageLocationCheckInterval = 3600000; //1 hour;

        private readonly IMileVioFunctionality mileVioFunctionality;
        private readonly IDocumentManager documentManager;
        private readonly ISettingsManager settingsManager;
        private readonly IFileManager fileManager;
        private readonly IFileSystemHelper fileInfoHelper;
        private readonly ILogger logger;

        /// <summary>
        /// Created by Start; null before that and after Stop or Dispose.
        /// </summary>
        private System.Timers.Timer cleanerTimer;

        public FileStorageLocationCleaner(IMileVioFunctionality mileVioFunctionality, IDocumentManager documentManager, ISettingsManager settingsManager, IFileManager fileManager, IFileSystemHelper fileInfoHelper, ILogger logger)
        {
            this.mileVioFunctionality = mileVioFunctionality;
            this.documentManager = documentManager;
            this.settingsManager = settingsManager;
            this.fileManager = fileManager;
            this.fileInfoHelper = fileInfoHelper;
            this.logger = logger;
        }

        public void StartFileStorageLocationCleaner()
        {
            cleanerTimer = new System.Timers.Timer();
            cleanerTimer.Interval = FileStorageLocationCheckInterval;
            cleanerTimer.Elapsed += OnCleanerTimerElapsed;
            cleanerTimer.Enabled = true;
            // Runs one pass on the calling thread right away, so cleanup does not wait a full
            // interval; later passes come from Elapsed, which System.Timers.Timer raises on a
            // thread-pool thread.
            CleanFileStorageLocation();
        }

        public void StopFileStorageLocationCleaner()
        {
            cleanerTimer?.Dispose();
            cleanerTimer = null;
        }

        private void OnCleanerTimerElapsed(object sender, ElapsedEventArgs e)
        {
            CleanFileStorageLocation();
        }

        private void CleanFileStorageLocation()
        {
            logger.LogDebug($"File storage location cleanup has started.");

            var localDocumentList = documentManager.GetCurrentDocumentList();

            // The copy takes the removals while the loop below enumerates the original list. It
            // carries the same host and user but the storage location currently in settings.
            LocalDocumentList modifiedLocalDocumentList = new LocalDocumentList(localDocumentList.Host, localDocumentList.User, settingsManager.GetFileStorageLocation());

            foreach (var ldoc in localDocumentList.Documents)
            {
                modifiedLocalDocumentList.Documents.TryAdd(ldoc.Key, ldoc.Value);
            }

            var echoing = settingsManager.GetEchoing();
            var echoDays = settingsManager.GetEchoDays();

            // Existing files that are not echoed are left alone. Missing files lose only their
            // record, and nothing is deleted from disk.
            foreach (KeyValuePair<string, LocalDocument> keyValuePair in localDocumentList.Documents)
            {
                LocalDocument localDocument = keyValuePair.Value;
                bool isFileExist = fileInfoHelper.CheckFileExists(localDocument.Location);

                if (isFileExist)
                {
                    if (localDocument.Echoed)
                    {
                        // With echoing on, a nonzero day count and no DLP prohibition, a file is
                        // kept for echoDays after its last write. Example: echoDays 7 and a last
                        // write on the 1st at 10:00 UTC keep it until the 8th at 10:00. It is also
                        // kept while Info is null. Otherwise an echoed file goes straight to the
                        // unsaved and open checks.
                        if (echoing && echoDays != 0 && !localDocument.DLPProhibited)
                        {
                            if (DateTime.UtcNow <= fileInfoHelper.GetLastWriteTimeUtc(localDocument.Location).AddDays(echoDays) || localDocument.Info == null)
                            {
                                continue;
                            }
                        }

                        // A failure inside the check also counts as unsaved, so a file whose state
                        // cannot be read is kept.
                        if (CheckDocumentHasUnsavedChanges(localDocument))
                        {
                            logger.LogDebug($"File is eligible for deletion, but has unsaved changes. File path: {localDocument.Location}.");
                            continue;
                        }

                        bool isDocumentOpened = fileManager.IsOpen(localDocument.Location);

                        if (isDocumentOpened)
                        {
                            logger.LogDebug($"File is eligible for deletion, but it is opened. File path: {localDocument.Location}.");
                            continue;
                        }

                        RemoveDocument(modifiedLocalDocumentList, localDocument);
                    }
                }
                else
                {
                    RemoveDocumentDataBaseRecord(modifiedLocalDocumentList, localDocument);
                }
            };

            // Entries are only ever removed from the copy, so a different count means something
            // was removed. Passes that remove nothing skip the update and save.
            if (modifiedLocalDocumentList.Documents.Count != localDocumentList.Documents.Count)
            {
                localDocumentList = modifiedLocalDocumentList;
                documentManager.UpdateLocalDocumentList(localDocumentList.Host, localDocumentList.User, modifiedLocalDocumentList);
                documentManager.Save();
            }
        }

        private void RemoveDocumentDataBaseRecord(LocalDocumentList localDocumentList, LocalDocument localDocument)
        {
            try
            {
                // The key is rebuilt from EnvId, DocNum and Version rather than taken from the
                // enumerated pair, so nothing is removed unless it matches how the list keys its
                // entries. Exceptions are logged at debug level and the record stays for the next
                // pass.
                localDocumentList.Documents.TryRemove(documentManager.CreateDocumentKey(localDocument.EnvId, localDocument.DocNum, localDocument.Version), out _);
                logger.LogDebug($"File exists in the local doc list but not exists on the file system, record in db was deleted. File path: {localDocument.Location}.");
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, $"Attempt to cleanup local document record in db failed. File path: {localDocument.Location}.");
            }
        }

        private void RemoveDocument(LocalDocumentList localDocumentList, LocalDocument localDocument)
        {
            try
            {
                // Open state is checked again just before deleting, which narrows the gap since
                // the caller's check.
                bool isOpen = fileManager.IsOpen(localDocument.Location);
                if (isOpen == false)
                {
                    // Resetting to Normal clears attributes such as read-only that can block
                    // deletion.
                    fileInfoHelper.SetAttributes(localDocument.Location, FileAttributes.Normal);
                    fileInfoHelper.Delete(localDocument.Location);
                    // The record is dropped only after the delete call returns. If deleting
                    // throws, both file and record stay and the next hourly pass tries again.
                    localDocumentList.Documents.TryRemove(documentManager.CreateDocumentKey(localDocument.EnvId, localDocument.DocNum, localDocument.Version), out _);

                    logger.LogDebug($"Local file successfully deleted. File path: {localDocument.Location}.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Attempt to delete local file failed. File path: {localDocument.Location}.");
            }
        }

        /// <summary>
        /// Returns true when the file's last write time differs from its creation time and is also
        /// later than the Modified attribute stored in Info. Example: created 10:00:00, written
        /// 10:05:00 and Modified 10:00:00 give true. A write time equal to the creation time gives
        /// false, however old Modified is.
        /// </summary>
        private bool CheckDocumentHasUnsavedChanges(LocalDocument localDocument)
        {
            bool result = false;

            try
            {
                DateTime fileLastWriteTime = fileInfoHelper.GetLastWriteTimeUtc(localDocument.Location);
                // The creation time comes from mileVioFunctionality, while the write time comes
                // from fileInfoHelper.
                DateTime fileCreatedTime = mileVioFunctionality.GetCreatedTime(localDocument.Location);
                DateTime upModifiedDate = localDocument.Info.Attributes.Modified;

                //if the last write time is different from the created time so the file may have unsaved changes
                if (!DateTime.Equals(fileLastWriteTime.TrimMilliseconds(), fileCreatedTime.TrimMilliseconds()) &&
                    fileLastWriteTime.TrimMicroseconds() > upModifiedDate)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to determine if file needs upload. File path: {localDocument.Location}.");
                // Any exception, including one raised when Info is null, makes the result true, so
                // the caller keeps the file.
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Releases the timer just as Stop does. Start can still create a new timer afterwards.
        /// </summary>
        public void Dispose()
        {
            cleanerTimer?.Dispose();
            cleanerTimer = null;

            GC.SuppressFinalize(this);
        }
    }
}
