// Stand-in for the ZentaNor REST API, written for this project.
// DocumentState: what the document side of the stand-in keeps in memory: documents with their versions
// (content bytes), attachments, check-out state, and cabinets (name, repository, settings with e-mail
// settings); plus the DLP rule-check answers that tests set per document. Seeded from the "cabinets" and
// "documents" sections of the data file; tests add and read through ServiceState.AddDocument / GetDocument /
// AddCabinet / GetCabinet / SetDlpAnswer. GetDocument returns the live stored object (what uploads changed).

using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZentaNorService;

/// <summary>An attachment of a document or of one version.</summary>
public sealed class StoredAttachment
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>Extension without the dot.</summary>
    public string Ext { get; set; }
    public string Description { get; set; }
    public DateTime Created { get; set; }
    public byte[] Content { get; set; }

    /// <summary>The content as UTF-8 text (data file: "text"; "content" takes base64).</summary>
    public string Text
    {
        get => Content == null ? null : Encoding.UTF8.GetString(Content);
        set => Content = value == null ? null : Encoding.UTF8.GetBytes(value);
    }
}

/// <summary>One version of a document.</summary>
public sealed class StoredVersion
{
    public int Number { get; set; }
    /// <summary>Version name (verName).</summary>
    public string VerName { get; set; }
    /// <summary>Version label, e.g. "1.0" (a same-version upload with allocatesubversion=true makes it "1.1").</summary>
    public string VersionLabel { get; set; }
    public string Description { get; set; }
    public DateTime Created { get; set; }
    public string CreatedBy { get; set; }
    public DateTime Modified { get; set; }
    public string ModifiedBy { get; set; }
    public byte[] Content { get; set; }
    public List<StoredAttachment> Attachments { get; set; } = new();

    /// <summary>The content as UTF-8 text (data file: "text"; "content" takes base64).</summary>
    public string Text
    {
        get => Content == null ? null : Encoding.UTF8.GetString(Content);
        set => Content = value == null ? null : Encoding.UTF8.GetBytes(value);
    }
}

/// <summary>Who has the document checked out.</summary>
public sealed class StoredCheckOut
{
    public string Name { get; set; }
    public string Guid { get; set; }
    public DateTime When { get; set; }
    public string Comment { get; set; }
}

/// <summary>A document. Endpoints lock the object while they read or change it.</summary>
public sealed class StoredDocument
{
    /// <summary>Envelope id, '/' stored as ':' (e.g. ":Q12:a:b:c:d:~200101.nev"); may be null when DocId is set.</summary>
    public string EnvId { get; set; }
    /// <summary>Document id, e.g. "4812-3456-7890" (made up when absent).</summary>
    public string DocId { get; set; }
    public int DocNum { get; set; } = 1;
    public string Name { get; set; }
    /// <summary>Extension without the dot.</summary>
    public string Extension { get; set; }
    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }
    public string CreatedBy { get; set; }
    public string CreatedByGuid { get; set; }
    public string ModifiedBy { get; set; }
    public string ModifiedByGuid { get; set; }
    /// <summary>status.echo of the info answer.</summary>
    public bool Echo { get; set; }
    /// <summary>The cabinet the document is filed in (see ServiceState.GetCabinet); its repository is the document's.</summary>
    public string CabinetGuid { get; set; }
    /// <summary>Number of the official version; 0: the latest is official.</summary>
    public int Official { get; set; }
    /// <summary>Null when checked in.</summary>
    public StoredCheckOut CheckedOut { get; set; }
    public List<StoredVersion> Versions { get; set; } = new();
    /// <summary>Document-level attachments.</summary>
    public List<StoredAttachment> Attachments { get; set; } = new();

    [JsonIgnore] public bool IsCheckedOut => CheckedOut != null;

    [JsonIgnore] public StoredVersion Latest => Versions.OrderBy(v => v.Number).LastOrDefault();

    /// <summary>Version by number (0: the latest), or null.</summary>
    public StoredVersion Version(int number) => number == 0 ? Latest : Versions.FirstOrDefault(v => v.Number == number);

    /// <summary>Number of the official version (the latest when none is set or it is gone).</summary>
    [JsonIgnore] public int OfficialNumber => Version(Official)?.Number ?? 0;
}

public sealed class StoredRepository
{
    public string Guid { get; set; }
    public string Name { get; set; }
}

/// <summary>E-mail settings of a cabinet, as VallaRel's NdEmailSettings reads them.</summary>
public sealed class CabinetEmailSettings
{
    /// <summary>e.g. "%n (%i v%vs)": %n name, %i doc id, %v version, %vs version.subversion, %vn version name.</summary>
    public string AttachmentNamePattern { get; set; }
    public string ArchiveMode { get; set; }
    public JsonArray EmailDefaultAttributes { get; set; }
}

/// <summary>Cabinet settings, as VallaRel's NdCabinetSettings reads them.</summary>
public sealed class CabinetSettings
{
    public bool ArchivalCabinet { get; set; }
    public bool AllowExternalCreate { get; set; }
    public string AllowTopLevelFolderCreate { get; set; }
    public string AllowDocDelete { get; set; }
    public string AllowIncomingEmail { get; set; }
    public bool InheritFolderACLs { get; set; }
    public bool ForceFoldering { get; set; }
    public bool AllowFileInWorkspaces { get; set; }
    public bool EditAllVersions { get; set; }
    public string DesignateOfficialVersion { get; set; }
    public string StoreDocumentCompares { get; set; }
    public CabinetEmailSettings EmailSettings { get; set; } = new();
    public bool EnableDocumentLock { get; set; }
}

public sealed class StoredCabinet
{
    public string Guid { get; set; }
    public string Name { get; set; }
    public StoredRepository Repository { get; set; }
    public CabinetSettings Settings { get; set; } = new();
}

/// <summary>A DLP rule-check answer.</summary>
public sealed record DlpAnswer(bool RulePermitted, bool MipRulePermitted);

/// <summary>A DLP rule check that arrived (for assertions).</summary>
public sealed record DlpCheck(string RepositoryId, string DlpRuleId, string ObjectType, string ObjectReference);

public sealed partial class ServiceState
{
    private readonly ConcurrentDictionary<string, StoredDocument> documents = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, StoredCabinet> cabinets = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DlpAnswer> dlpAnswers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<DlpCheck> dlpChecks = new();

    /// <summary>Reads the seed cabinets and documents of the data file.</summary>
    partial void InitializeMore()
    {
        foreach (var cabinet in RawData["cabinets"]?.Deserialize<List<StoredCabinet>>(DataFileOptions) ?? new())
        {
            AddCabinet(cabinet);
        }

        foreach (var document in RawData["documents"]?.Deserialize<List<StoredDocument>>(DataFileOptions) ?? new())
        {
            AddDocument(document);
        }
    }

    /// <summary>Now, UTC, to the millisecond (as it goes through JSON and back unchanged).</summary>
    public static DateTime Now()
    {
        var t = DateTime.UtcNow;
        return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
    }

    internal static DateTime Utc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Local => t.ToUniversalTime(),
        DateTimeKind.Unspecified => DateTime.SpecifyKind(t, DateTimeKind.Utc),
        _ => t
    };

    /// <summary>Splits "{envId or docId}[|{docNum}[|{version}]]" ('/' read as ':').</summary>
    public static (string BaseId, int? DocNum, int? Version) ParseDocumentId(string id)
    {
        var parts = (id ?? string.Empty).Split('|');
        static int? Number(string[] p, int i) => p.Length > i && int.TryParse(p[i], out var n) ? n : null;
        return (parts[0].Trim().Replace('/', ':'), Number(parts, 1), Number(parts, 2));
    }

    // ---------------------------------------------------------------- documents

    /// <summary>
    /// Stores the document (replacing one with the same envId/docId and docNum) after filling in what is
    /// missing: docId, docNum 1, times (UTC), a first empty version, version labels "n.0", attachment ids.
    /// Returns the stored object.
    /// </summary>
    public StoredDocument AddDocument(StoredDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.EnvId = string.IsNullOrWhiteSpace(document.EnvId) ? null : document.EnvId.Trim().Replace('/', ':');
        if (string.IsNullOrWhiteSpace(document.DocId))
        {
            var n = Random.Shared.NextInt64(0, 1_0000_0000_0000);
            document.DocId = $"{n / 100000000:D4}-{n / 10000 % 10000:D4}-{n % 10000:D4}";
        }

        document.DocNum = document.DocNum <= 0 ? 1 : document.DocNum;
        document.Extension = document.Extension?.TrimStart('.');
        document.Created = document.Created == default ? Now() : Utc(document.Created);
        document.Versions ??= new();
        document.Attachments ??= new();
        if (document.Versions.Count == 0)
        {
            document.Versions.Add(new StoredVersion { Number = 1 });
        }

        var number = 0;
        foreach (var version in document.Versions)
        {
            version.Number = version.Number > 0 ? version.Number : number + 1;
            number = Math.Max(number, version.Number);
            version.VersionLabel ??= $"{version.Number}.0";
            version.Created = version.Created == default ? document.Created : Utc(version.Created);
            version.Modified = version.Modified == default ? version.Created : Utc(version.Modified);
            version.CreatedBy ??= document.CreatedBy;
            version.Content ??= Array.Empty<byte>();
            version.Attachments ??= new();
            FillIn(version.Attachments, version.Created);
        }

        FillIn(document.Attachments, document.Created);
        document.Versions.Sort((a, b) => a.Number.CompareTo(b.Number));
        document.Modified = document.Modified == default ? document.Versions.Max(v => v.Modified) : Utc(document.Modified);
        if (document.CheckedOut != null)
        {
            document.CheckedOut.When = document.CheckedOut.When == default ? Now() : Utc(document.CheckedOut.When);
        }

        documents[DocumentKey(document)] = document;
        return document;
    }

    /// <summary>
    /// The stored document (live object) for "{envId or docId}[|{docNum}[|{version}]]", or null.
    /// Without docNum, the one with the lowest docNum.
    /// </summary>
    public StoredDocument GetDocument(string id)
    {
        var (baseId, docNum, _) = ParseDocumentId(id);
        if (baseId.Length == 0)
        {
            return null;
        }

        return documents.Values
            .Where(d => (string.Equals(d.EnvId, baseId, StringComparison.OrdinalIgnoreCase) || string.Equals(d.DocId, baseId, StringComparison.OrdinalIgnoreCase))
                        && (docNum == null || d.DocNum == docNum))
            .OrderBy(d => d.DocNum)
            .FirstOrDefault();
    }

    private static string DocumentKey(StoredDocument d) => $"{d.EnvId ?? d.DocId}|{d.DocNum}";

    private static void FillIn(List<StoredAttachment> attachments, DateTime created)
    {
        foreach (var a in attachments)
        {
            a.Id = string.IsNullOrWhiteSpace(a.Id) ? Guid.NewGuid().ToString("N") : a.Id.Replace('/', ':');
            a.Ext = a.Ext?.TrimStart('.');
            a.Created = a.Created == default ? created : Utc(a.Created);
            a.Content ??= Array.Empty<byte>();
        }
    }

    // ---------------------------------------------------------------- cabinets

    /// <summary>Stores (or replaces) a cabinet; returns the stored object.</summary>
    public StoredCabinet AddCabinet(StoredCabinet cabinet)
    {
        ArgumentNullException.ThrowIfNull(cabinet);
        ArgumentException.ThrowIfNullOrWhiteSpace(cabinet.Guid);
        cabinet.Settings ??= new();
        cabinet.Settings.EmailSettings ??= new();
        cabinets[cabinet.Guid] = cabinet;
        return cabinet;
    }

    /// <summary>The stored cabinet (live object), or null.</summary>
    public StoredCabinet GetCabinet(string guid) =>
        !string.IsNullOrWhiteSpace(guid) && cabinets.TryGetValue(guid, out var cabinet) ? cabinet : null;

    // ---------------------------------------------------------------- DLP rule checks

    /// <summary>
    /// From now on, rule checks of this document (envId or docId; any docNum/version) answer
    /// rulePermitted = <paramref name="permitted"/>, mipRulePermitted = <paramref name="mipPermitted"/>
    /// (default: the same as permitted); only for rule <paramref name="ruleId"/> when given. Default: both true.
    /// </summary>
    public void SetDlpAnswer(string documentId, bool permitted, bool? mipPermitted = null, string ruleId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentId);
        dlpAnswers[DlpKey(ParseDocumentId(documentId).BaseId, ruleId)] = new DlpAnswer(permitted, mipPermitted ?? permitted);
    }

    /// <summary>The answer a test set for any of these ids (rule-specific first), or null.</summary>
    public DlpAnswer FindDlpAnswer(IEnumerable<string> documentIds, string ruleId)
    {
        var ids = documentIds.Where(i => !string.IsNullOrEmpty(i)).Select(i => ParseDocumentId(i).BaseId).ToList();
        foreach (var key in ids.Select(i => DlpKey(i, ruleId)).Concat(ids.Select(i => DlpKey(i, null))))
        {
            if (dlpAnswers.TryGetValue(key, out var answer))
            {
                return answer;
            }
        }

        return null;
    }

    /// <summary>The rule checks that arrived, oldest first.</summary>
    public IReadOnlyList<DlpCheck> DlpChecks => dlpChecks.ToList();

    internal void RecordDlpCheck(DlpCheck check) => dlpChecks.Enqueue(check);

    private static string DlpKey(string id, string ruleId) => string.IsNullOrEmpty(ruleId) ? id : id + "#" + ruleId;
}
