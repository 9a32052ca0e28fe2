/*
 * Finds or creates the Drive folder that serves as a tenant's root and keeps the stored connection
 * binding pointing at it. The string overload loads the enabled connection for a tenant and user
 * and then defers to the connection overload. That overload checks the folder already bound, then
 * searches under the app root folder, and as a last resort creates the app root and a folder named
 * after the normalized NIF. Folders are matched by comparing names after
 * DriveFolderNaming.NormalizeCompanyNif: first with an exact-name Drive query, then by scanning
 * every child folder page by page. Whenever a branch settles on a different folder, it writes the
 * new id and a "parent/child" name back through the repository.
 */
using Google.Apis.Drive.v3;
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;
using PririVel.Google.Drive;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Google;

public sealed class TenantDriveRootFolderService : ITenantDriveRootFolderService
{
    private readonly ITenantDriveConnectionRepository _tenantConnections;
    private readonly IDriveFolderResolver _folderResolver;
    /// <summary>
    /// Read once from IOptions at construction; only its RootFolderName is used, passed to
    /// ResolveAppRootName together with the connection's own name and the NIF.
    /// </summary>
    private readonly DriveFolderOptions _options;

    public TenantDriveRootFolderService(
        ITenantDriveConnectionRepository tenantConnections,
        IDriveFolderResolver folderResolver,
        IOptions<DriveFolderOptions> options)
    {
        _tenantConnections = tenantConnections;
        _folderResolver = folderResolver;
        _options = options.Value;
    }

    public async Task<string> ResolveTenantRootFolderIdAsync(
        DriveService drive,
        string tenantId,
        string userId,
        CancellationToken ct)
    {
        // A null result from GetEnabledAsync throws before any Drive call, with the tenant and
        // user in the message.
        var connection = await _tenantConnections.GetEnabledAsync(tenantId, userId, ct)
            ?? throw new InvalidOperationException(
                $"Drive connection not found for tenant={tenantId} user={userId}.");

        return await ResolveTenantRootFolderIdAsync(drive, connection, ct);
    }

    public async Task<string> ResolveTenantRootFolderIdAsync(
        DriveService drive,
        TenantDriveConnection connection,
        CancellationToken ct)
    {
        // Both names are computed up front because every branch below either compares against the
        // normalized NIF or builds binding names from the app root name.
        var normalizedNif = DriveFolderNaming.NormalizeCompanyNif(connection.Nif);
        var appRootName = DriveFolderNaming.ResolveAppRootName(
            connection.RootFolderName,
            _options.RootFolderName,
            normalizedNif);

        // If RootFolderId is blank or GetFolderInfoByIdAsync returns null for it, control falls
        // through to the app-root search below.
        if (!string.IsNullOrWhiteSpace(connection.RootFolderId))
        {
            var currentRootInfo = await _folderResolver.GetFolderInfoByIdAsync(drive, connection.RootFolderId, ct);
            if (currentRootInfo is not null)
            {
                var rootNifNormalized = DriveFolderNaming.NormalizeCompanyNif(currentRootInfo.Name);
                // Matching is ordinal on normalized names, so two raw names that normalize alike
                // count as the same tenant folder; this path returns with no repository write.
                if (string.Equals(rootNifNormalized, normalizedNif, StringComparison.Ordinal))
                    return connection.RootFolderId;

                // The bound folder is not itself the tenant folder; a tenant folder under the app
                // root takes precedence over anything inside the bound folder.
                var tenantRootUnderApp = await FindTenantFolderUnderAppRootAsync(
                    drive,
                    appRootName,
                    normalizedNif,
                    ct);

                if (tenantRootUnderApp is not null)
                {
                    await _tenantConnections.UpdateRootFolderBindingAsync(
                        connection.TenantId,
                        connection.UserId,
                        rootFolderId: tenantRootUnderApp.Id,
                        rootFolderName: $"{appRootName}/{tenantRootUnderApp.Name}",
                        ct);

                    return tenantRootUnderApp.Id;
                }

                // Otherwise the tenant folder is found or created inside the bound folder, and the
                // binding name uses the bound folder's name as its prefix instead of the app root
                // name.
                var tenantUnderCurrentRoot = await FindTenantFolderByNormalizedNifAsync(
                    drive,
                    currentRootInfo.Id,
                    normalizedNif,
                    ct);

                var tenantRootId = tenantUnderCurrentRoot?.Id
                    ?? await _folderResolver.EnsureFolderByNameAsync(drive, normalizedNif, currentRootInfo.Id, ct);

                var tenantFolderName = tenantUnderCurrentRoot?.Name ?? normalizedNif;

                await _tenantConnections.UpdateRootFolderBindingAsync(
                    connection.TenantId,
                    connection.UserId,
                    rootFolderId: tenantRootId,
                    rootFolderName: $"{currentRootInfo.Name}/{tenantFolderName}",
                    ct);

                return tenantRootId;
            }
        }

        // Reached when there is no usable binding; an existing tenant folder under the app root is
        // reused without creating anything.
        var existing = await FindTenantFolderUnderAppRootAsync(drive, appRootName, normalizedNif, ct);
        if (existing is not null)
        {
            await _tenantConnections.UpdateRootFolderBindingAsync(
                connection.TenantId,
                connection.UserId,
                rootFolderId: existing.Id,
                rootFolderName: $"{appRootName}/{existing.Name}",
                ct);

            return existing.Id;
        }

        // A null parentFolderId is the same parent that FindTenantFolderUnderAppRootAsync searches
        // with, so later calls find this app root.
        var appRootId = await _folderResolver.EnsureFolderByNameAsync(drive, appRootName, parentFolderId: null, ct);

        // The normalized search repeats against the ensured id, so the NIF folder is created only
        // when no child of the app root matches.
        var existingTenantFolder = await FindTenantFolderByNormalizedNifAsync(drive, appRootId, normalizedNif, ct);

        var tenantRootFinal = existingTenantFolder?.Id
            ?? await _folderResolver.EnsureFolderByNameAsync(drive, normalizedNif, appRootId, ct);

        var tenantFolderNameFinal = existingTenantFolder?.Name ?? normalizedNif;

        await _tenantConnections.UpdateRootFolderBindingAsync(
            connection.TenantId,
            connection.UserId,
            rootFolderId: tenantRootFinal,
            rootFolderName: $"{appRootName}/{tenantFolderNameFinal}",
            ct);

        return tenantRootFinal;
    }

    private async Task<DriveFolderInfo?> FindTenantFolderUnderAppRootAsync(
        DriveService drive,
        string appRootName,
        string normalizedNif,
        CancellationToken ct)
    {
        // Returns null when no app root folder with that name is found, and never creates one.
        var appRootId = await _folderResolver.FindFolderIdByNameAsync(drive, appRootName, null, ct);
        if (string.IsNullOrWhiteSpace(appRootId))
            return null;

        return await FindTenantFolderByNormalizedNifAsync(drive, appRootId, normalizedNif, ct);
    }

    /// <summary>
    /// Returns the first child folder of parentId whose normalized name equals the NIF. A folder
    /// whose raw name differs from the NIF misses the cheap exact query but is still found by the
    /// paged scan if its name normalizes to the same value.
    /// </summary>
    private async Task<DriveFolderInfo?> FindTenantFolderByNormalizedNifAsync(
        DriveService drive,
        string parentId,
        string normalizedNif,
        CancellationToken ct)
    {
        var exact = await FindFolderByExactNameAsync(drive, parentId, normalizedNif, ct);
        if (exact is not null)
            return exact;

        string? pageToken = null;
        do
        {
            var req = drive.Files.List();
            req.Q = $"'{parentId}' in parents and mimeType='application/vnd.google-apps.folder' and trashed=false";
            req.Fields = "nextPageToken,files(id,name,parents)";
            req.PageSize = 200;
            req.PageToken = pageToken;
            req.SupportsAllDrives = true;
            req.IncludeItemsFromAllDrives = true;
            req.Spaces = "drive";
            req.Corpora = "allDrives";

            var resp = await req.ExecuteAsync(ct);
            // A null Files list counts as an empty page; entries without an id are skipped because
            // they could not be returned or bound.
            foreach (var file in resp.Files ?? Enumerable.Empty<global::Google.Apis.Drive.v3.Data.File>())
            {
                if (string.IsNullOrWhiteSpace(file.Id))
                    continue;

                var candidateName = file.Name ?? string.Empty;
                var candidateNif = DriveFolderNaming.NormalizeCompanyNif(candidateName);

                if (!string.Equals(candidateNif, normalizedNif, StringComparison.Ordinal))
                    continue;

                // The Drive name is kept when present, so the stored binding shows the folder as
                // it is named in Drive; only the first parent is recorded.
                return new DriveFolderInfo(
                    Id: file.Id,
                    Name: file.Name ?? normalizedNif,
                    ParentId: file.Parents?.FirstOrDefault());
            }

            // The loop ends when Drive returns no further page token or when cancellation is
            // requested; in both cases the method returns null.
            pageToken = resp.NextPageToken;
        }
        while (!string.IsNullOrWhiteSpace(pageToken) && !ct.IsCancellationRequested);

        return null;
    }

    /// <summary>
    /// Sends a single request for up to 10 results with no paging; the first hit with a non-blank
    /// id is returned, so among duplicates the choice follows Drive's result order.
    /// </summary>
    private static async Task<DriveFolderInfo?> FindFolderByExactNameAsync(
        DriveService drive,
        string parentId,
        string folderName,
        CancellationToken ct)
    {
        var req = drive.Files.List();
        req.Q =
            $"'{parentId}' in parents and " +
            "mimeType='application/vnd.google-apps.folder' and " +
            "trashed=false and " +
            $"name='{EscapeQueryLiteral(folderName)}'";

        req.Fields = "files(id,name,parents)";
        req.PageSize = 10;
        req.SupportsAllDrives = true;
        req.IncludeItemsFromAllDrives = true;
        req.Spaces = "drive";
        req.Corpora = "allDrives";

        var resp = await req.ExecuteAsync(ct);
        var hit = resp.Files?.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Id));
        if (hit is null)
            return null;

        return new DriveFolderInfo(
            Id: hit.Id,
            Name: hit.Name ?? folderName,
            ParentId: hit.Parents?.FirstOrDefault());
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, because the reverse order would also
    /// double the backslash just added in front of each quote. Example: a'b becomes a\'b.
    /// </summary>
    private static string EscapeQueryLiteral(string s) =>
        s.Replace("\\", "\\\\").Replace("'", "\\'");
}
