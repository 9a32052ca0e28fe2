using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Files;
using PririVel.Domain.Drive;

namespace PririVel.Application.Drive;

/// <summary>
/// Works the Drive mirror queue of uploads: copies each queued PDF (the delivery PDF of an image)
/// into the year and month folder of its issue date under the company's Drive root.
/// </summary>
public sealed class DriveMirrorUploadMaintenanceTask : IJobMaintenanceTask
{
    private const int BatchSize = 50;
    private const int MaxAttempts = 5;
    private const int StaleMinutes = 15;

    private readonly IDocumentDriveMirrorRepository _mirrors;
    private readonly IGoogleDriveAuthService _auth;
    private readonly ITenantDriveRootFolderService _roots;
    private readonly IDriveFolderResolver _folders;
    private readonly IGoogleDriveFileService _files;
    private readonly ILocalFileStorageService _storage;
    private readonly ILogger<DriveMirrorUploadMaintenanceTask>? _logger;

    public DriveMirrorUploadMaintenanceTask(
        IDocumentDriveMirrorRepository mirrors,
        IGoogleDriveAuthService auth,
        ITenantDriveRootFolderService roots,
        IDriveFolderResolver folders,
        IGoogleDriveFileService files,
        ILocalFileStorageService storage,
        ILogger<DriveMirrorUploadMaintenanceTask>? logger = null)
    {
        _mirrors = mirrors;
        _auth = auth;
        _roots = roots;
        _folders = folders;
        _files = files;
        _storage = storage;
        _logger = logger;
    }

    public string Name => "drive_mirror_uploads";

    /// <summary>
    /// Queues the uploads that have an issue date but no mirror yet, then copies up to BatchSize
    /// mirrors and returns how many it mirrored. A mirror another worker holds is skipped; a
    /// failure is recorded on the mirror, which a later run retries until MaxAttempts.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        await _mirrors.EnqueueMissingUploadMirrorsAsync(BatchSize, cancellationToken);
        var mirrored = 0;
        foreach (var item in await _mirrors.ListCandidatesAsync(BatchSize, MaxAttempts, cancellationToken))
        {
            if (!await _mirrors.TryBeginAsync(item.MirrorId, MaxAttempts, StaleMinutes, cancellationToken))
                continue;

            try
            {
                await MirrorAsync(item, cancellationToken);
                mirrored++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex, "Drive mirror upload failed. MirrorId={MirrorId}", item.MirrorId);
                await _mirrors.MarkFailedAsync(item.MirrorId, ex.Message, cancellationToken);
            }
        }

        return mirrored;
    }

    /// <summary>
    /// A file with the same content already mirrored in that month is linked instead of uploaded
    /// again. The name follows DriveMirrorFileName, with the .pdf extension of the copy.
    /// </summary>
    private async Task MirrorAsync(UploadDriveMirrorWorkItem item, CancellationToken ct)
    {
        if (!_storage.TryResolve(StoredFilePath.ToRelative(item.FileLocalPath ?? string.Empty), out var fullPath))
            throw new FileNotFoundException("O ficheiro a espelhar não está disponível.");

        var content = await File.ReadAllBytesAsync(fullPath, ct);
        var hash = item.ContentSha256;
        if (string.IsNullOrWhiteSpace(hash))
        {
            hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
            await _mirrors.UpdateContentHashAsync(item.MirrorId, hash, ct);
        }

        var drive = await _auth.CreateAsync(item.TenantId, item.UserId, ct);
        var rootId = await _roots.ResolveTenantRootFolderIdAsync(drive, item.TenantId, item.UserId, ct)
            ?? throw new InvalidOperationException("A pasta da empresa no Google Drive não foi encontrada.");
        var folderId = await _folders.EnsureMonthFolderIdUnderRootAsync(drive, rootId, item.TargetYear, item.TargetMonth, ct);

        var existing = await _mirrors.FindMirroredByHashAsync(item.TenantId, item.UserId, hash, item.TargetYear, item.TargetMonth, ct);
        if (existing is not null)
        {
            await _mirrors.MarkMirroredAsync(item.MirrorId, existing.DriveFileId, existing.TargetFolderId ?? folderId, hash, ct);
            return;
        }

        var name = DriveMirrorFileName.Build(
            item.IssueDate, item.SupplierNif, item.SupplierName, item.InvoiceNumber,
            Path.ChangeExtension(item.FileName ?? item.DocumentFileId.ToString("N"), ".pdf"));
        await using var stream = new MemoryStream(content);
        var uploaded = await _files.UploadFileAsync(drive, folderId, name, stream, "application/pdf", ct);
        await _mirrors.MarkMirroredAsync(item.MirrorId, uploaded.Id, folderId, hash, ct);
    }
}
