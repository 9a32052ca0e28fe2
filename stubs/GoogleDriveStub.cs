// Stands in for the Google Drive v3 API that the project calls through Google.Apis.Drive.v3, with the
// client's BaseUri set to {address}/drive/v3/: files.list (q, pageSize, pageToken, orderBy), files.get
// (metadata, and alt=media with ranges), files.create (metadata only, and resumable media upload on
// /upload/drive/v3/files), files.update (metadata, addParents, removeParents) and files.delete. Files
// and folders are kept in a local folder: {id}.json holds the metadata, {id}.bin the content. Every
// metadata field is returned whatever `fields` asks for. A Bearer token is required, any one will do.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PririVel.Stubs;

/// <summary>
/// Routes Drive requests to DriveStore, which reads and writes each item as JSON under one lock,
/// while DriveItem turns items to and from JSON and merges metadata. Resumable uploads keep their
/// sessions in an in-memory dictionary, append each chunk to a .part file, and on the last byte
/// move that file into the store as the new item's content. Unlike Drive, which also serves simple
/// and multipart uploads, this stub serves only uploadType=resumable. It also falls back to
/// createdTime for any orderBy key it does not know, where Drive refuses an invalid sort key. Items
/// that Drive would assign a real folder id get the literal "root" as their parent here.
/// Files.update always overwrites modifiedTime with the current time, even when the metadata sets
/// it, which Drive lets a client choose.
/// </summary>
public static class GoogleDriveStub
{
    internal const string FolderMimeType = "application/vnd.google-apps.folder";

    public static void Map(WebApplication app, string folder)
    {
        var store = new DriveStore(folder);
        var uploads = new Dictionary<string, UploadSession>();

        var drive = app.MapGroup("/drive/v3/files").AddEndpointFilter(RequireBearer);
        var upload = app.MapGroup("/upload/drive/v3/files").AddEndpointFilter(RequireBearer);

        drive.MapGet("", (string? q, int? pageSize, string? pageToken, string? orderBy) =>
        {
            Func<DriveItem, bool> filter;
            try
            {
                filter = DriveQuery.Parse(q);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                return Error(400, "invalid", "Invalid Value: " + ex.Message);
            }
            var offset = int.TryParse(pageToken, out var o) ? o : 0;
            var size = Math.Clamp(pageSize ?? 100, 1, 1000);
            var matches = Order(store.All().Where(filter), orderBy).ToList();
            var result = new JsonObject
            {
                ["kind"] = "drive#fileList",
                ["incompleteSearch"] = false,
                ["files"] = new JsonArray([.. matches.Skip(offset).Take(size).Select(f => (JsonNode)f.ToJson())]),
            };
            if (offset + size < matches.Count)
                result["nextPageToken"] = (offset + size).ToString(CultureInfo.InvariantCulture);
            return Results.Json(result);
        });

        drive.MapGet("/{fileId}", (string fileId, string? alt) =>
        {
            var item = store.Get(fileId);
            if (item is null)
                return NotFound(fileId);
            if (alt != "media")
                return Results.Json(item.ToJson());
            if (item.MimeType == FolderMimeType)
                return Error(403, "fileNotDownloadable", "Only files with binary content can be downloaded.");
            return Results.File(store.ContentPath(fileId), item.MimeType, enableRangeProcessing: true);
        });

        drive.MapPost("", async (HttpRequest request) =>
        {
            if (await ReadMetadata(request) is not { } metadata)
                return InvalidJson();
            var item = store.Create(metadata, f => f.MimeType ??= "application/octet-stream", content: null);
            return Results.Json(item.ToJson());
        });

        drive.MapMethods("/{fileId}", ["PATCH"], async (string fileId, string? addParents, string? removeParents, HttpRequest request) =>
        {
            if (await ReadMetadata(request) is not { } metadata)
                return InvalidJson();
            var item = store.Update(fileId, f =>
            {
                DriveItem.Apply(f, metadata, creating: false);
                f.Parents.RemoveAll(p => Split(removeParents).Contains(p));
                f.Parents.AddRange(Split(addParents).Where(p => !f.Parents.Contains(p)));
            });
            return item is null ? NotFound(fileId) : Results.Json(item.ToJson());
        });

        drive.MapDelete("/{fileId}", (string fileId) =>
            store.Delete(fileId) ? Results.NoContent() : NotFound(fileId));

        // Resumable upload, step 1: the metadata opens a session whose address goes back in Location.
        upload.MapPost("", async (string? uploadType, HttpRequest request) =>
        {
            if (uploadType != "resumable")
                return Error(400, "badRequest", "Only uploadType=resumable is served.");
            if (await ReadMetadata(request) is not { } metadata)
                return InvalidJson();
            var session = new UploadSession(metadata, request.Headers["X-Upload-Content-Type"].FirstOrDefault(), store.NewPartPath());
            var id = Guid.NewGuid().ToString("N");
            lock (uploads) uploads[id] = session;
            request.HttpContext.Response.Headers.Location =
                $"{request.Scheme}://{request.Host}{request.PathBase}/upload/drive/v3/files?uploadType=resumable&upload_id={id}";
            return Results.Ok();
        });

        // Resumable upload, step 2: chunks with Content-Range; 308 until the last byte, then the file.
        upload.MapPut("", async (string? upload_id, HttpRequest request) =>
        {
            UploadSession? session;
            lock (uploads) uploads.TryGetValue(upload_id ?? "", out session);
            if (session is null)
                return Error(404, "notFound", "Upload session not found.");

            var range = ContentRange.Parse(request.Headers.ContentRange.FirstOrDefault());
            if (range is null)
                return Error(400, "badContentRange", "Content-Range is missing or malformed.");
            await using (var part = new FileStream(session.PartPath, FileMode.Append))
            {
                if (range.Start is { } start && start != part.Length)
                    return Error(400, "badContentRange", "The chunk does not start where the last one ended.");
                await request.Body.CopyToAsync(part);
            }

            var received = new FileInfo(session.PartPath).Length;
            if (range.Total is not { } total || received < total)
            {
                if (received > 0)
                    request.HttpContext.Response.Headers["Range"] = $"bytes=0-{received - 1}";
                return Results.StatusCode(308);
            }

            lock (uploads) uploads.Remove(upload_id!);
            var item = store.Create(session.Metadata, f => f.MimeType ??= session.ContentType ?? "application/octet-stream", session.PartPath);
            return Results.Json(item.ToJson());
        });
    }

    private static async ValueTask<object?> RequireBearer(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Length <= "Bearer ".Length)
            return Error(401, "authError", "Request is missing required authentication credential.");
        return await next(context);
    }

    /// <summary>The JSON metadata of the body ({} when there is no body); null when it isn't a JSON object.</summary>
    private static async Task<JsonObject?> ReadMetadata(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text))
            return [];
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult InvalidJson() => Error(400, "parseError", "The request body is not a JSON object.");

    private static IEnumerable<DriveItem> Order(IEnumerable<DriveItem> items, string? orderBy)
    {
        IOrderedEnumerable<DriveItem>? ordered = null;
        foreach (var part in Split(orderBy))
        {
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var descending = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            Func<DriveItem, object> key = words[0] switch
            {
                "name" or "name_natural" => f => f.Name,
                "modifiedTime" => f => f.ModifiedTime,
                "folder" => f => f.MimeType == FolderMimeType ? 0 : 1,
                _ => f => f.CreatedTime,
            };
            ordered = ordered is null
                ? descending ? items.OrderByDescending(key) : items.OrderBy(key)
                : descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
        }
        return ordered ?? items.OrderBy(f => f.CreatedTime).ThenBy(f => f.Id, StringComparer.Ordinal);
    }

    private static List<string> Split(string? list) =>
        [.. (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    private static IResult NotFound(string fileId) => Error(404, "notFound", $"File not found: {fileId}.");

    private static IResult Error(int code, string reason, string message) =>
        Results.Json(new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
                ["errors"] = new JsonArray(new JsonObject { ["domain"] = "global", ["reason"] = reason, ["message"] = message }),
            },
        }, statusCode: code);

    private sealed record UploadSession(JsonObject Metadata, string? ContentType, string PartPath);

    private sealed record ContentRange(long? Start, long? Total)
    {
        /// <summary>Reads "bytes a-b/total", "bytes a-b/*", "bytes */total" and "bytes */*".</summary>
        public static ContentRange? Parse(string? header)
        {
            var slash = header?.IndexOf('/') ?? -1;
            if (header is null || !header.StartsWith("bytes ", StringComparison.Ordinal) || slash < 0)
                return null;
            var span = header[6..slash];
            var total = header[(slash + 1)..];
            long? start = span == "*" ? null : long.TryParse(span.Split('-')[0], out var s) ? s : null;
            if (span != "*" && start is null)
                return null;
            return new ContentRange(start, total == "*" ? null : long.TryParse(total, out var t) ? t : null);
        }
    }
}

/// <summary>One file or folder of the Drive stand-in, in the JSON shape of a Drive v3 file.</summary>
internal sealed class DriveItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? MimeType { get; set; }
    public List<string> Parents { get; set; } = [];
    public bool Trashed { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
    public DateTimeOffset ModifiedTime { get; set; }
    public Dictionary<string, string>? AppProperties { get; set; }
    public Dictionary<string, string>? Properties { get; set; }
    public long? Size { get; set; }
    public string? Md5Checksum { get; set; }

    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["kind"] = "drive#file",
            ["id"] = Id,
            ["name"] = Name,
            ["mimeType"] = MimeType,
            ["parents"] = new JsonArray([.. Parents.Select(p => (JsonNode)p)]),
            ["trashed"] = Trashed,
            ["createdTime"] = Time(CreatedTime),
            ["modifiedTime"] = Time(ModifiedTime),
        };
        if (AppProperties is { Count: > 0 })
            json["appProperties"] = Map(AppProperties);
        if (Properties is { Count: > 0 })
            json["properties"] = Map(Properties);
        if (Size is { } size)
            json["size"] = size.ToString(CultureInfo.InvariantCulture);
        if (Md5Checksum is not null)
            json["md5Checksum"] = Md5Checksum;
        return json;
    }

    public static DriveItem FromJson(JsonObject json)
    {
        var item = new DriveItem { Id = (string)json["id"]!, Size = long.TryParse((string?)json["size"], out var size) ? size : null, Md5Checksum = (string?)json["md5Checksum"] };
        Apply(item, json, creating: true);
        return item;
    }

    /// <summary>Writes the writable fields that the metadata carries; a null property value deletes it.</summary>
    public static void Apply(DriveItem item, JsonObject metadata, bool creating)
    {
        if ((string?)metadata["name"] is { } name) item.Name = name;
        if ((string?)metadata["mimeType"] is { } mimeType) item.MimeType = mimeType;
        if (metadata["trashed"] is JsonValue trashed) item.Trashed = trashed.GetValue<bool>();
        if (creating && metadata["parents"] is JsonArray parents) item.Parents = [.. parents.Select(p => (string)p!)];
        if (creating && (string?)metadata["createdTime"] is { } created) item.CreatedTime = DateTimeOffset.Parse(created, CultureInfo.InvariantCulture);
        if ((string?)metadata["modifiedTime"] is { } modified) item.ModifiedTime = DateTimeOffset.Parse(modified, CultureInfo.InvariantCulture);
        item.AppProperties = Merge(item.AppProperties, metadata["appProperties"] as JsonObject);
        item.Properties = Merge(item.Properties, metadata["properties"] as JsonObject);
    }

    private static Dictionary<string, string>? Merge(Dictionary<string, string>? current, JsonObject? changes)
    {
        if (changes is null) return current;
        current ??= [];
        foreach (var (key, value) in changes)
        {
            if (value is null) current.Remove(key);
            else current[key] = value.ToString();
        }
        return current;
    }

    private static JsonObject Map(Dictionary<string, string> values) =>
        new(values.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));

    private static string Time(DateTimeOffset time) =>
        time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

/// <summary>The local folder of the Drive stand-in. One lock guards every change.</summary>
internal sealed class DriveStore
{
    private readonly string _folder;
    private readonly object _gate = new();

    public DriveStore(string folder)
    {
        _folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
    }

    public string ContentPath(string id) => Path.Combine(_folder, id + ".bin");

    public string NewPartPath() => Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".part");

    public List<DriveItem> All()
    {
        lock (_gate)
            return [.. Directory.EnumerateFiles(_folder, "*.json").Select(Load)];
    }

    /// <summary>"root" stands for the top of My Drive, where items created without parents go.</summary>
    public DriveItem? Get(string id)
    {
        if (id == "root")
            return new DriveItem { Id = "root", Name = "My Drive", MimeType = GoogleDriveStub.FolderMimeType };
        lock (_gate)
            return File.Exists(MetadataPath(id)) ? Load(MetadataPath(id)) : null;
    }

    public DriveItem Create(JsonObject metadata, Action<DriveItem> complete, string? content)
    {
        var now = DateTimeOffset.UtcNow;
        var item = new DriveItem { Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(14)).ToLowerInvariant(), CreatedTime = now, ModifiedTime = now };
        DriveItem.Apply(item, metadata, creating: true);
        complete(item);
        if (item.Parents.Count == 0)
            item.Parents.Add("root");
        lock (_gate)
        {
            if (content is not null)
            {
                File.Move(content, ContentPath(item.Id));
                using var stream = File.OpenRead(ContentPath(item.Id));
                item.Size = stream.Length;
                item.Md5Checksum = Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
            }
            Save(item);
        }
        return item;
    }

    public DriveItem? Update(string id, Action<DriveItem> change)
    {
        lock (_gate)
        {
            if (!File.Exists(MetadataPath(id)))
                return null;
            var item = Load(MetadataPath(id));
            change(item);
            item.ModifiedTime = DateTimeOffset.UtcNow;
            Save(item);
            return item;
        }
    }

    /// <summary>Deletes for good (no trash), a folder with everything under it.</summary>
    public bool Delete(string id)
    {
        lock (_gate)
        {
            if (!File.Exists(MetadataPath(id)))
                return false;
            var all = Directory.EnumerateFiles(_folder, "*.json").Select(Load).ToList();
            var doomed = new HashSet<string> { id };
            List<DriveItem> children;
            do
            {
                children = [.. all.Where(f => !doomed.Contains(f.Id) && f.Parents.Any(doomed.Contains))];
                doomed.UnionWith(children.Select(f => f.Id));
            }
            while (children.Count > 0);
            foreach (var gone in doomed)
            {
                File.Delete(MetadataPath(gone));
                File.Delete(ContentPath(gone));
            }
            return true;
        }
    }

    private string MetadataPath(string id) =>
        Path.Combine(_folder, (id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') ? "invalid" : id) + ".json");

    private void Save(DriveItem item) => File.WriteAllText(MetadataPath(item.Id), item.ToJson().ToJsonString());

    private static DriveItem Load(string path) => DriveItem.FromJson(JsonNode.Parse(File.ReadAllText(path))!.AsObject());
}
