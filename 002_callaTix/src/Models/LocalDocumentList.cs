/*
 * Keeps one shared list per file storage location, host and user in a static dictionary, and loads
 * each from its documents.json the first time it is asked for. Save writes every held list back to
 * its own folder. Entries are keyed by lowercased strings built from the document id, number and
 * version, plus the attachment id for attachments. GetDocument rebuilds the same key to find an
 * entry, and GetFileLocation gives the path of that entry's local copy.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace callaTix.Models
{
    /// <summary>
    /// The local documents of one user on one ZentaNor host, kept in {file storage location}/{host}/{user}.
    /// </summary>
    public class LocalDocumentList
    {
        private const string ListFileName = "documents.json";
        /// <summary>
        /// Keyed by "storage|host|user" in lower case, so host or user names differing only in case
        /// share one list; SetLocalDocumentList builds the same key, so it replaces what
        /// GetLocalDocumentList returns afterwards.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LocalDocumentList> Lists = new ConcurrentDictionary<string, LocalDocumentList>();
        /// <summary>
        /// Held only by Save, so two saves never write the list files at the same time.
        /// </summary>
        private static readonly object SaveLock = new object();

        public LocalDocumentList(string host, string user, string fileStorageLocation)
        {
            Host = host;
            User = user;
            FileStorageLocation = fileStorageLocation;
        }

        public string Host { get; }
        public string User { get; }
        public string FileStorageLocation { get; }
        public ConcurrentDictionary<string, LocalDocument> Documents { get; set; } = new ConcurrentDictionary<string, LocalDocument>();

        public string Folder => Path.Combine(FileStorageLocation, DocumentFunctions.CleanDirectoryPath(Host), DocumentFunctions.CleanDirectoryPath(User));

        public static LocalDocumentList GetLocalDocumentList(string host, string user)
        {
            string storage = Delegates.GetFileStorageLocation();
            // The storage location is read on every call, so changing it makes later calls use
            // other lists; under concurrent first calls GetOrAdd may run Load more than once, but
            // only one result is kept.
            return Lists.GetOrAdd($"{storage}|{host}|{user}".ToLowerInvariant(), _ => Load(new LocalDocumentList(host, user, storage)));
        }

        public static void SetLocalDocumentList(LocalDocumentList list) => Lists[$"{list.FileStorageLocation}|{list.Host}|{list.User}".ToLowerInvariant()] = list;

        public static void Save()
        {
            lock (SaveLock)
            {
                foreach (LocalDocumentList list in Lists.Values)
                {
                    Directory.CreateDirectory(list.Folder);
                    File.WriteAllText(Path.Combine(list.Folder, ListFileName), JsonConvert.SerializeObject(list.Documents, Formatting.Indented));
                }
            }
        }

        /// <summary>
        /// Trims, turns '/' into ':' and lowercases, e.g. " Env/Doc " gives "env:doc".
        /// </summary>
        public static string CreateDocumentKey(string path) => path.Trim().Replace('/', ':').ToLowerInvariant();

        /// <summary>
        /// E.g. ("Env", 5, 2) gives "env|5|2".
        /// </summary>
        public static string CreateDocumentKey(string doc, int num, int ver) => CreateDocumentKey($"{doc}|{num}|{ver}");

        /// <summary>
        /// Callers name an attachment by its document ("doc") or by the attachment's own id ("doc/attachmentId"): both give one key.
        /// </summary>
        public static string CreateAttachmentKey(string doc, int num, int ver, string attachmentId)
        {
            // E.g. doc "Env/att1" with attachmentId "att1" ends with "/att1", which is cut off;
            // doc "Env" is kept as is; both then give "env|5|2|att1" for number 5, version 2.
            string suffix = "/" + attachmentId;
            return CreateDocumentKey($"{(doc.EndsWith(suffix) ? doc.Substring(0, doc.Length - suffix.Length) : doc)}|{num}|{ver}|{attachmentId}");
        }

        public LocalDocument GetDocument(string doc, int num, int ver) => GetDocument(doc, num, ver, null);

        public LocalDocument GetDocument(string doc, int num, int ver, string attachmentId)
        {
            // A null or whitespace-only attachment id looks up the document itself; otherwise the
            // id is trimmed before the key is built.
            string key = string.IsNullOrWhiteSpace(attachmentId) ? CreateDocumentKey(doc, num, ver) : CreateAttachmentKey(doc, num, ver, attachmentId.Trim());
            return Documents.TryGetValue(key, out LocalDocument document) ? document : null;
        }

        /// <summary>
        /// The path of the document's local copy: its location, or else a file named after the document in this list's folder.
        /// </summary>
        public string GetFileLocation(LocalDocument document)
        {
            if (!string.IsNullOrWhiteSpace(document.Location))
            {
                return document.Location;
            }

            var attributes = document.Info.Attributes;
            // Info and its Attributes must be set when Location is empty; e.g. name "Report",
            // DocId "123", version 2, ext "docx" gives "Report 123 v2.docx".
            string name = $"{attributes.Name} {document.Info.DocId} v{document.Version}.{attributes.Ext}";
            // Each character not allowed in a file name becomes '_', e.g. "a/b" gives "a_b".
            name = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(Folder, name);
        }

        private static LocalDocumentList Load(LocalDocumentList list)
        {
            string file = Path.Combine(list.Folder, ListFileName);
            if (File.Exists(file))
            {
                // A file holding JSON null keeps the empty dictionary; malformed JSON throws out
                // of Load and so out of GetLocalDocumentList.
                list.Documents = JsonConvert.DeserializeObject<ConcurrentDictionary<string, LocalDocument>>(File.ReadAllText(file)) ?? list.Documents;
            }
            // The folder is created even when there is no list file yet.
            Directory.CreateDirectory(list.Folder);
            return list;
        }
    }
}
