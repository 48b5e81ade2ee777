/*
 * Lets callers asking for the same document, number, version and attachment at the same time share
 * one in-flight download. Each request becomes a string key. If a task for that key is already
 * stored, the caller blocks on it; otherwise a new download is started through the document
 * service, stored under the key and removed once it finishes. Callers always wait synchronously
 * for the result.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

using ZentaNor.MileVio.Contracts.Interfaces;
using ZentaNor.MileVio.Contracts.Interfaces.ModuleServices;
using ZentaNor.MileVio.Contracts.Models;

namespace ZentaNor.MileVio.ServerHost.ServerImplementations
{
    using Contracts.Attributes;

    /// <inheritdoc cref="IDownloadRequestsProcessor" />
    public class DownloadRequestsProcessor : IDownloadRequestsProcessor
    {
        private readonly IDocumentService documentService;

        /// <summary>
        /// Holds only downloads still running, because each entry is removed by a continuation when
        /// its task completes.
        /// </summary>
        private ConcurrentDictionary<string, Task<object>> downloadTasks;

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadRequestsProcessor"/> class.
        /// </summary>
        /// <param name="documentService">The document service.</param>
        public DownloadRequestsProcessor(IDocumentService documentService)
        {
            this.documentService = documentService;
            downloadTasks = new ConcurrentDictionary<string, Task<object>>();
        }

        /// <inheritdoc />
        public object DownloadDocument(DocumentDownloadRequest documentDownloadRequest)
        {
            var downloadRequestKey = GetDocumentDownloadRequestKey(documentDownloadRequest);

            // A hit means an identical request is in flight, so its result is reused instead of
            // downloading again.
            if (downloadTasks.TryGetValue(downloadRequestKey, out var downloadTask))
            {
                return downloadTask.GetAwaiter().GetResult();
            }

            Task<object> documentDownloadTask = null;
            try
            {
                documentDownloadTask =
                    documentService.DownloadAsync(
                        documentDownloadRequest.DocumentId,
                        documentDownloadRequest.DocumentNumber,
                        documentDownloadRequest.DocumentVersion,
                        documentDownloadRequest.AttachmentId);

                downloadTasks.TryAdd(downloadRequestKey, documentDownloadTask);
            }
            finally
            {
                // The continuation runs whether the task succeeds, faults or is cancelled, so the
                // key is freed and a later request starts a fresh download. If DownloadAsync
                // throws, the variable stays null and nothing is registered.
                documentDownloadTask?.ContinueWith(
                    task =>
                    {
                        downloadTasks.TryRemove(downloadRequestKey, out _);
                    });
            }

            // GetResult rethrows a faulted task's original exception rather than an
            // AggregateException.
            return documentDownloadTask.GetAwaiter().GetResult();
        }

        private string GetDocumentDownloadRequestKey(DocumentDownloadRequest documentDownloadRequest)
        {
            // For example, values A, 5 and 2 with a null attachment id give "A_5_2_", because null
            // interpolates as empty.
            return
                $"{documentDownloadRequest.DocumentId}_{documentDownloadRequest.DocumentNumber}_{documentDownloadRequest.DocumentVersion}_{documentDownloadRequest.AttachmentId}";
        }
    }
}
