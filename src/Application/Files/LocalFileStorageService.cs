/*
 * Stores files on the local disk under one root directory and serves three storage interfaces from
 * it. Uploads get a random name under sanitized tenant and user folders, plus a public URL. Other
 * callers address files by relative path, which TryResolve and IsWithinRoot confine to the root.
 * WriteAtomicAsync writes through a uniquely named temp file, hashes it and moves it into place.
 * The artifact methods used by exports build on it for writing, reading, existence checks and
 * prefix deletion.
 */
using PririVel.Abstractions.Application;
using Microsoft.Extensions.Configuration;

namespace PririVel.Application.Files;

public sealed class LocalFileStorageService : ILocalFileStorageService, IDeliveryPdfStorage, IExportArtifactStorage
{
    private readonly string _rootPath;
    private readonly string _publicBaseUrl;

    public LocalFileStorageService(IConfiguration config)
    {
        var rootPath = config["Files:RootPath"];
        var baseDir = Directory.GetCurrentDirectory();

        // Without Files:RootPath, the root is wwwroot/Content/financial-flow/files under the
        // process's current directory. That matches the root-relative URL SaveAsync builds. A
        // configured root is used as given.
        _rootPath = string.IsNullOrWhiteSpace(rootPath)
            ? Path.Combine(baseDir, "wwwroot", "Content", "financial-flow", "files")
            : rootPath;

        // The first configured key of the three wins, and trailing slashes are removed. If none is
        // set, the base is empty and SaveAsync returns root-relative URLs.
        _publicBaseUrl = (config["Files:PublicBaseUrl"]
                        ?? config["App:PublicBaseUrl"]
                        ?? config["App:BaseUrl"]
                        ?? string.Empty).TrimEnd('/');

        // Creating the root in the constructor makes an unusable path fail when the service is
        // built.
        Directory.CreateDirectory(_rootPath);
    }

    public async Task<(string storedFileName, string publicUrl, string fullPath, string relativePath)> SaveAsync(
        string tenantId,
        string userId,
        string originalFileName,
        Stream content,
        CancellationToken ct = default)
    {
        var safeTenantId = SanitizeSegment(tenantId);
        var safeUserId = SanitizeSegment(userId);

        // Only the extension of the original name is kept. For example, 'scan.PDF' is stored as 32
        // hex digits of a new Guid followed by '.PDF'.
        var extension = Path.GetExtension(originalFileName);
        var randomName = $"{Guid.NewGuid():N}{extension}";

        // relativePath always uses '/', while fullPath uses the platform separator. Both name the
        // same file.
        var relativePath = $"{safeTenantId}/{safeUserId}/{randomName}";
        var fullPath = Path.Combine(_rootPath, safeTenantId, safeUserId, randomName);

        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        await using (var fileStream = File.Create(fullPath))
        {
            await content.CopyToAsync(fileStream, ct);
        }

        var url = string.IsNullOrWhiteSpace(_publicBaseUrl)
            ? $"/Content/financial-flow/files/{safeTenantId}/{safeUserId}/{randomName}"
            : $"{_publicBaseUrl}/Content/financial-flow/files/{safeTenantId}/{safeUserId}/{randomName}";

        return (randomName, url, fullPath, relativePath);
    }

    public bool TryOpen(
        string tenantId,
        string userId,
        string fileName,
        out string fullPath,
        out string? contentType)
    {
        var safeTenantId = SanitizeSegment(tenantId);
        var safeUserId = SanitizeSegment(userId);
        // The file name gets the same sanitizing as the folders, so it loses its separators and
        // cannot reach into another folder.
        var safeFileName = SanitizeSegment(fileName);

        fullPath = Path.Combine(_rootPath, safeTenantId, safeUserId, safeFileName);

        if (!IsWithinRoot(fullPath) || !File.Exists(fullPath))
        {
            contentType = null;
            return false;
        }

        contentType = GetContentType(safeFileName);
        return true;
    }

    public bool TryResolve(string relativePath, out string fullPath)
    {
        // Rooted input is rejected first, because Path.Combine would otherwise discard the root
        // and return the input path.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            fullPath = string.Empty;
            return false;
        }

        var candidate = Path.Combine(_rootPath, relativePath);
        // '..' segments may appear in the input, but the normalized result must still lie under
        // the root.
        if (!IsWithinRoot(candidate))
        {
            fullPath = string.Empty;
            return false;
        }

        fullPath = candidate;
        // For a path inside the root that does not exist, fullPath is still set but the method
        // returns false.
        return File.Exists(fullPath);
    }

    public Task<bool> DeleteAsync(string relativePath, CancellationToken ct = default)
    {
        if (!TryResolve(relativePath, out var fullPath))
            return Task.FromResult(false);

        // This line is reached only after TryResolve confirmed that the file exists inside the
        // root.
        File.Delete(fullPath);
        return Task.FromResult(true);
    }

    public string GetRelativePath(string tenantId, string userId, Guid documentId)
    {
        var tenant = SanitizeSegment(tenantId);
        var user = SanitizeSegment(userId);
        return PririVel.Domain.Invoices.DeliveryPdfPolicy.BuildRelativePath(tenant, user, documentId);
    }

    public async Task<string> WriteAtomicAsync(
        string relativePath,
        Func<Stream, CancellationToken, Task> write,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new ArgumentException("Relative path is required.", nameof(relativePath));
        var finalPath = Path.Combine(_rootPath, relativePath);
        if (!IsWithinRoot(finalPath))
            throw new ArgumentException("Path escapes the storage root.", nameof(relativePath));

        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        // A unique temp name beside the final file keeps concurrent writers apart and keeps the
        // temp in the target's directory for the move.
        var tempPath = $"{finalPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            string sha256;
            // CreateNew refuses to reuse an existing file. ReadWrite access lets the same handle
            // be rewound and read for hashing.
            await using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                81920, useAsync: true))
            {
                await write(fs, ct);
                // Flushing before rewinding makes the hash cover every byte the callback wrote.
                await fs.FlushAsync(ct);
                fs.Position = 0;
                // Hash streamed straight off the written handle — never buffer the artifact.
                var digest = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct);
                sha256 = Convert.ToHexString(digest).ToLowerInvariant();
            }
            // The move replaces any file already at the final path. If the write or the hashing
            // throws, the move is skipped and the finally block removes the temp file.
            File.Move(tempPath, finalPath, overwrite: true);
            return sha256;
        }
        finally
        {
            try
            {
                // After a successful move the temp file no longer exists, so this deletes only
                // after a failure. An IOException here is swallowed so it does not replace the
                // original exception.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch (IOException)
            {
                // best-effort
            }
        }
    }

    public async Task<(string Sha256, long SizeBytes)> WriteArtifactAtomicAsync(
        string relativePath,
        Func<Stream, CancellationToken, Task> write,
        CancellationToken ct)
    {
        // Size is read from the moved file. relativePath was already validated inside
        // WriteAtomicAsync.
        var sha256 = await WriteAtomicAsync(relativePath, write, ct);
        var fullPath = Path.Combine(_rootPath, relativePath);
        var size = new FileInfo(fullPath).Length;
        return (sha256, size);
    }

    public Stream? OpenReadArtifact(string relativePath)
    {
        if (!TryResolve(relativePath, out var fullPath)) return null;
        return new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
    }

    public bool ArtifactExists(string relativePath) => TryResolve(relativePath, out _);

    public Task DeleteArtifactPrefixAsync(string relativePath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new ArgumentException("Relative path is required.", nameof(relativePath));

        var fullPath = Path.Combine(_rootPath, relativePath);
        // Besides lying inside the root, the target may not be the root itself. For example, './'
        // normalizes to the root with a trailing separator, passes IsWithinRoot, and is rejected
        // only by this equality test.
        if (!IsWithinRoot(fullPath) || Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar)
            == Path.GetFullPath(_rootPath).TrimEnd(Path.DirectorySeparatorChar))
        {
            throw new ArgumentException("Path escapes the storage root.", nameof(relativePath));
        }

        // A directory is removed with everything under it. A path that is neither a directory nor
        // a file is left as a no-op.
        if (Directory.Exists(fullPath)) Directory.Delete(fullPath, recursive: true);
        else if (File.Exists(fullPath)) File.Delete(fullPath);
        return Task.CompletedTask;
    }

    private static string SanitizeSegment(string segment)
    {
        // Every invalid file-name character and both slash kinds are removed, so 'a/b' becomes
        // 'ab'. Blank input, or a result that is empty, '.' or '..', throws.
        if (string.IsNullOrWhiteSpace(segment))
            throw new ArgumentException("Path segment must not be empty.", nameof(segment));

        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(
            segment.Where(c => !invalidChars.Contains(c) && c != '/' && c != '\\').ToArray());

        if (sanitized.Length == 0 || sanitized is "." or "..")
            throw new ArgumentException($"Path segment resolves to an unsafe value: '{segment}'.", nameof(segment));

        return sanitized;
    }

    private bool IsWithinRoot(string fullPath)
    {
        // The trailing separator stops a sibling such as 'files2' from counting as inside 'files'.
        // The ordinal comparison treats a case difference as outside.
        var normalizedRoot = Path.GetFullPath(_rootPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        return Path.GetFullPath(fullPath).StartsWith(normalizedRoot, StringComparison.Ordinal);
    }

    private static string GetContentType(string fileName)
    {
        // The extension is lower-cased before matching. Missing or unknown extensions map to
        // application/octet-stream.
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".tif" => "image/tiff",
            ".tiff" => "image/tiff",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
    }
}
