// Stand-in for the ZentaNor REST API, written for this project.
// Documents: the document endpoints as 008's VallaRel (API.Document, API.Cabinet, API.DLP) calls them:
// info, upload (same version or new), download, attachments, created/modified info, version info,
// check-in, cabinet settings and DLP rule checks. All need a valid Bearer token. They work on the
// documents kept in ServiceState (DocumentState.cs). Ids are "{envId or docId}[|{docNum}[|{version}]]".

using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZentaNorService;

public static partial class Program
{
    static partial void MapMoreEndpoints(WebApplication app) => app.MapDocuments();
}

public static class Documents
{
    public static WebApplication MapDocuments(this WebApplication app)
    {
        var api = app.MapGroup("").RequireZentaNorToken();

        api.MapGet("/v2/document/{id}/info", Info);
        api.MapGet("/v2/document/{id}/attachment/{attachmentId}", Attachment);
        api.MapPut("/v1/document/{id}/creModInfo", CreModInfo);
        api.MapPut("/v1/document/{id}/{version}", Upload);
        api.MapGet("/v1/document/{id}/{version}", Download);
        api.MapGet("/v1/document/{id}/{version}/info", VersionInfo);
        api.MapPost("/v1/document", DocumentAction);
        api.MapGet("/v1/cabinet/{cabinetId}/settings", CabinetSettings);
        api.MapPost("/v2/dp/{repositoryId}/rulecheck", RuleCheck);
        return app;
    }

    // ---------------------------------------------------------------- endpoints

    /// <summary>GET /v2/document/{id}/info[?select=...]: the DocumentModel (always all parts).</summary>
    private static IResult Info(string id, ServiceState state)
    {
        var document = state.GetDocument(id);
        if (document == null)
        {
            return NoDocument(id);
        }

        lock (document)
        {
            var cabinet = state.GetCabinet(document.CabinetGuid);
            return Results.Json(new
            {
                docId = document.DocId,
                envId = document.EnvId,
                docNum = document.DocNum,
                attributes = new
                {
                    name = document.Name,
                    ext = document.Extension,
                    size = (long)(document.Latest?.Content?.Length ?? 0),
                    created = document.Created,
                    modified = document.Modified,
                    createdBy = document.CreatedBy,
                    createdByGuid = document.CreatedByGuid,
                    modifiedBy = document.ModifiedBy,
                    modifiedByGuid = document.ModifiedByGuid
                },
                status = new { echo = document.Echo, contentServerSupported = false },
                versions = VersionsJson(document),
                documentAttachments = new { attachments = document.Attachments.Select(AttachmentJson).ToList() },
                checkedOut = document.CheckedOut == null ? null : new
                {
                    name = document.CheckedOut.Name,
                    guid = document.CheckedOut.Guid,
                    when = document.CheckedOut.When,
                    comment = document.CheckedOut.Comment
                },
                locations = new
                {
                    cabinets = document.CabinetGuid == null
                        ? new List<object>()
                        : new List<object> { new { guid = document.CabinetGuid, name = cabinet?.Name } },
                    repositories = cabinet?.Repository?.Guid == null
                        ? new List<object>()
                        : new List<object> { new { guid = cabinet.Repository.Guid, name = cabinet.Repository.Name } },
                    containers = new List<object>()
                }
            });
        }
    }

    /// <summary>
    /// PUT /v1/document/{id}/{version|new}, multipart part "file"; query version_description, official (Y/N),
    /// verName, allocatesubversion (addToRecent, contentServerSupported: ignored; content is always taken here).
    /// </summary>
    private static async Task<IResult> Upload(string id, string version, HttpContext context, ServiceState state)
    {
        var document = state.GetDocument(id);
        if (document == null)
        {
            return NoDocument(id);
        }

        var isNew = string.Equals(version, "new", StringComparison.OrdinalIgnoreCase);
        if (!isNew && !int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", $"version must be a number or \"new\", not \"{version}\"");
        }

        if (!context.Request.HasFormContentType)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "multipart form with a \"file\" part expected");
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        var file = form.Files.GetFile("file");
        if (file == null)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "the form has no \"file\" part");
        }

        byte[] content;
        using (var buffer = new MemoryStream())
        {
            await file.CopyToAsync(buffer, context.RequestAborted);
            content = buffer.ToArray();
        }

        var query = context.Request.Query;
        var user = context.ZentaNorUser();
        var userName = user.DisplayName ?? user.UserName;
        var now = ServiceState.Now();
        lock (document)
        {
            StoredVersion target;
            if (isNew)
            {
                var number = document.Versions.Count == 0 ? 1 : document.Versions.Max(v => v.Number) + 1;
                target = new StoredVersion { Number = number, VersionLabel = $"{number}.0", Created = now, CreatedBy = userName };
                document.Versions.Add(target);
            }
            else
            {
                target = document.Version(int.Parse(version, CultureInfo.InvariantCulture));
                if (target == null)
                {
                    return Auth.Error(StatusCodes.Status404NotFound, "not_found", $"document {id} has no version {version}");
                }

                if (bool.TryParse(query["allocatesubversion"], out var sub) && sub)
                {
                    target.VersionLabel = NextSubversion(target.VersionLabel, target.Number);
                }
            }

            target.Content = content;
            target.Modified = now;
            target.ModifiedBy = userName;
            if (!string.IsNullOrWhiteSpace(query["version_description"]))
            {
                target.Description = query["version_description"];
            }

            if (!string.IsNullOrWhiteSpace(query["verName"]))
            {
                target.VerName = query["verName"];
            }

            switch (query["official"].ToString().ToUpperInvariant())
            {
                case "Y":
                    document.Official = target.Number;
                    break;
                case "N" when document.Official == target.Number:
                    document.Official = 0;
                    break;
            }

            document.Modified = now;
            document.ModifiedBy = userName;
            document.ModifiedByGuid = user.Id;

            return isNew
                ? Results.Json(new { envId = document.EnvId, docNum = document.DocNum, newVer = target.Number, modified = target.Modified, versions = VersionsJson(document) })
                : Results.Json(new { envId = document.EnvId, docNum = document.DocNum, version = target.Number, modified = target.Modified, versions = VersionsJson(document) });
        }
    }

    /// <summary>GET /v1/Document/{id}|{docNum}/{version}: the stored content (version 0: the latest).</summary>
    private static IResult Download(string id, string version, ServiceState state)
    {
        return WithVersion(id, version, state, (document, stored) =>
            Results.File(stored.Content, "application/octet-stream", FileName(document.Name, document.Extension)));
    }

    /// <summary>Answers with the document's version (0: the latest), or the error that the service gives for a wrong id or version.</summary>
    private static IResult WithVersion(string id, string version, ServiceState state, Func<StoredDocument, StoredVersion, IResult> answer)
    {
        var document = state.GetDocument(id);
        if (document == null)
        {
            return NoDocument(id);
        }

        if (!int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", $"version must be a number, not \"{version}\"");
        }

        lock (document)
        {
            var stored = document.Version(number);
            return stored == null
                ? Auth.Error(StatusCodes.Status404NotFound, "not_found", $"document {id} has no version {version}")
                : answer(document, stored);
        }
    }

    /// <summary>
    /// GET /v2/document/{id}[|{docNum}|{version}]/attachment/{attachmentId}: the attachment's content; with a
    /// version, that version's attachments, without (or version 0) the document's, then the latest version's.
    /// </summary>
    private static IResult Attachment(string id, string attachmentId, ServiceState state)
    {
        var document = state.GetDocument(id);
        if (document == null)
        {
            return NoDocument(id);
        }

        var number = ServiceState.ParseDocumentId(id).Version ?? 0;
        var wanted = (attachmentId ?? string.Empty).Replace('/', ':');
        lock (document)
        {
            var version = document.Version(number);
            if (version == null)
            {
                return Auth.Error(StatusCodes.Status404NotFound, "not_found", $"document {id} has no version {number}");
            }

            var candidates = number == 0 ? document.Attachments.Concat(version.Attachments) : version.Attachments;
            var attachment = candidates.FirstOrDefault(a => string.Equals(a.Id, wanted, StringComparison.OrdinalIgnoreCase));
            return attachment == null
                ? Auth.Error(StatusCodes.Status404NotFound, "not_found", $"document {id} has no attachment {attachmentId}")
                : Results.File(attachment.Content, "application/octet-stream", FileName(attachment.Name, attachment.Ext));
        }
    }

    /// <summary>
    /// PUT /v1/document/{id}/creModInfo, JSON {"standardAttributes":{createdBy, created, modifiedBy, modified,
    /// createdByGuid, modifiedByGuid}}; dates as "\/Date(ms)\/" (or ISO). Stores what is given on the document.
    /// </summary>
    private static async Task<IResult> CreModInfo(string id, HttpContext context, ServiceState state)
    {
        var document = state.GetDocument(id);
        if (document == null)
        {
            return NoDocument(id);
        }

        var body = await ReadJson(context);
        if (body?["standardAttributes"] is not JsonObject attributes)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "JSON {\"standardAttributes\": {...}} expected");
        }

        lock (document)
        {
            document.CreatedBy = Text(attributes["createdBy"]) ?? document.CreatedBy;
            document.CreatedByGuid = Text(attributes["createdByGuid"]) ?? document.CreatedByGuid;
            document.ModifiedBy = Text(attributes["modifiedBy"]) ?? document.ModifiedBy;
            document.ModifiedByGuid = Text(attributes["modifiedByGuid"]) ?? document.ModifiedByGuid;
            document.Created = Date(attributes["created"]) ?? document.Created;
            document.Modified = Date(attributes["modified"]) ?? document.Modified;
        }

        return Results.Json(new { });
    }

    /// <summary>GET /v1/document/{id}/{version}/info: the version as NdVersionInfo reads it (version 0: the latest).</summary>
    private static IResult VersionInfo(string id, string version, ServiceState state)
    {
        return WithVersion(id, version, state, (document, v) => Results.Json(new
        {
            created = v.Created,
            createdBy = v.CreatedBy,
            description = v.Description,
            extension = document.Extension,
            isLocked = document.IsCheckedOut,
            modified = v.Modified,
            modifiedBy = v.ModifiedBy,
            number = v.Number,
            verName = v.VerName,
            isOfficial = v.Number == document.OfficialNumber,
            flexStoreId = (string)null,
            createdFrom = 0,
            createdFromName = (string)null,
            wopiSrc = (string)null,
            versionLabel = v.VersionLabel
        }));
    }

    /// <summary>POST /v1/document, form action=checkin&amp;id={id}: checks the document in.</summary>
    private static async Task<IResult> DocumentAction(HttpContext context, ServiceState state)
    {
        if (!context.Request.HasFormContentType)
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "form body expected");
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        string id = form["id"];
        string action = form["action"];
        var document = state.GetDocument(id);
        if (!string.Equals(action, "checkin", StringComparison.OrdinalIgnoreCase))
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", $"unsupported action \"{action}\"");
        }

        if (document == null)
        {
            return NoDocument(id);
        }

        lock (document)
        {
            document.CheckedOut = null;
        }

        return Results.Json(new { });
    }

    /// <summary>GET /v1/cabinet/{cabinetId}/settings: NdCabinetSettings with its EmailSettings.</summary>
    private static IResult CabinetSettings(string cabinetId, ServiceState state)
    {
        var cabinet = state.GetCabinet(cabinetId);
        return cabinet == null
            ? Auth.Error(StatusCodes.Status404NotFound, "not_found", $"no cabinet {cabinetId}")
            : Results.Json(cabinet.Settings);
    }

    /// <summary>
    /// POST /v2/dp/{repositoryId}/rulecheck, JSON {dlpRuleId, objectType: "Document", objectReference:
    /// "{envId}" or "{envId}|{docNum}|{version}", schemaVersion}: the answer a test set (default: permitted).
    /// </summary>
    private static async Task<IResult> RuleCheck(string repositoryId, HttpContext context, ServiceState state)
    {
        var body = await ReadJson(context);
        var ruleId = Text(body?["dlpRuleId"]);
        var objectType = Text(body?["objectType"]);
        var reference = Text(body?["objectReference"]);
        if (string.IsNullOrWhiteSpace(ruleId) || string.IsNullOrWhiteSpace(reference))
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", "dlpRuleId and objectReference are required");
        }

        state.RecordDlpCheck(new DlpCheck(repositoryId, ruleId, objectType, reference));
        var document = state.GetDocument(reference);
        if (!string.Equals(objectType, "Document", StringComparison.OrdinalIgnoreCase))
        {
            return Auth.Error(StatusCodes.Status400BadRequest, "invalid_request", $"objectType \"{objectType}\" is not supported");
        }

        var set = state.FindDlpAnswer(new[] { reference, document?.EnvId, document?.DocId }, ruleId);
        if (set == null)
        {
            if (document == null)
            {
                return NoDocument(reference);
            }

            lock (document)
            {
                var repository = state.GetCabinet(document.CabinetGuid)?.Repository?.Guid;
                if (repository != null && !string.Equals(repository, repositoryId, StringComparison.OrdinalIgnoreCase))
                {
                    return Auth.Error(StatusCodes.Status404NotFound, "not_found", $"document {reference} is not in repository {repositoryId}");
                }

                var version = ServiceState.ParseDocumentId(reference).Version;
                if (version is > 0 && document.Version(version.Value) == null)
                {
                    return Auth.Error(StatusCodes.Status404NotFound, "not_found", $"document {reference} has no version {version}");
                }
            }
        }

        set ??= new DlpAnswer(true, true);
        return Results.Json(new { rulePermitted = set.RulePermitted, mipRulePermitted = set.MipRulePermitted });
    }

    // ---------------------------------------------------------------- helpers

    private static IResult NoDocument(string id) =>
        Auth.Error(StatusCodes.Status404NotFound, "not_found", $"no document {id}");

    private static object VersionsJson(StoredDocument document) => new
    {
        count = document.Versions.Count,
        official = document.OfficialNumber,
        versions = document.Versions.OrderBy(v => v.Number).Select(v => new
        {
            number = v.Number,
            modified = v.Modified,
            name = v.VerName,
            attachments = v.Attachments.Select(AttachmentJson).ToList()
        }).ToList()
    };

    private static object AttachmentJson(StoredAttachment a) => new
    {
        id = a.Id,
        name = a.Name,
        ext = a.Ext,
        description = a.Description,
        created = a.Created.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
    };

    private static string FileName(string name, string ext) =>
        string.IsNullOrEmpty(ext) ? name ?? "document" : $"{name ?? "document"}.{ext}";

    /// <summary>"1.0" -> "1.1", "2.3" -> "2.4"; otherwise "{number}.1".</summary>
    private static string NextSubversion(string label, int number)
    {
        var parts = (label ?? string.Empty).Split('.');
        return parts.Length == 2 && int.TryParse(parts[1], out var minor) ? $"{parts[0]}.{minor + 1}" : $"{number}.1";
    }

    private static async Task<JsonNode> ReadJson(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        var text = await reader.ReadToEndAsync(context.RequestAborted);
        try
        {
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string Text(JsonNode node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrEmpty(text) ? text : null;

    private static readonly Regex MicrosoftDate = new(@"^/Date\((-?\d+)([+-]\d{4})?\)/$", RegexOptions.CultureInvariant);

    /// <summary>"/Date(ms[+hhmm])/" (ms since 1970 UTC, as Newtonsoft writes it) or ISO 8601; null when absent or unset (year 1).</summary>
    private static DateTime? Date(JsonNode node)
    {
        var text = Text(node);
        if (text == null)
        {
            return null;
        }

        DateTime result;
        var match = MicrosoftDate.Match(text);
        if (match.Success)
        {
            result = DateTime.UnixEpoch.AddMilliseconds(long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
        }
        else if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
        {
            return null;
        }

        return result.Year <= 1 ? null : DateTime.SpecifyKind(result, DateTimeKind.Utc);
    }
}
