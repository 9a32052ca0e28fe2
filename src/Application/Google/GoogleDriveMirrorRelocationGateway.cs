/*
 * Moves a mirrored Drive file into the folder for its target year and month, and renames it when
 * DriveMirrorFileName.WithIssueDate yields a new name. RelocateAsync reads the file's metadata and
 * reports a missing or trashed file without changing it. It then resolves the destination folder
 * and sends one update that changes the parents, the name, or both. Drive clients, tenant root ids
 * and month folder ids are cached per tenant and user for the life of the instance, so later
 * candidates reuse earlier lookups.
 */
using PririVel.Abstractions.Google;
using PririVel.Application.Drive;
using PririVel.Domain.Drive;
using Google.Apis.Drive.v3;

namespace PririVel.Application.Google;

/// <summary>Executes <see cref="DriveMirrorRelocationCandidate"/> moves in Google Drive.</summary>
public sealed class GoogleDriveMirrorRelocationGateway : IDriveMirrorRelocationGateway
{
	private readonly IGoogleDriveAuthService _auth;
	private readonly ITenantDriveRootFolderService _roots;
	private readonly IDriveFolderResolver _folders;
	/// <summary>
	/// These caches have no expiry or eviction, so an entry lives as long as this gateway instance.
	/// </summary>
	private readonly Dictionary<(string TenantId, string UserId), DriveService> _drives = new();
	private readonly Dictionary<(string TenantId, string UserId), string> _rootIds = new();
	/// <summary>
	/// The key includes year and month, so each target month is resolved once per tenant and user.
	/// </summary>
	private readonly Dictionary<(string TenantId, string UserId, int Year, int Month), string> _monthFolders = new();

	public GoogleDriveMirrorRelocationGateway(
		IGoogleDriveAuthService auth,
		ITenantDriveRootFolderService roots,
		IDriveFolderResolver folders)
	{
		_auth = auth;
		_roots = roots;
		_folders = folders;
	}

	public async Task<DriveRelocationResult> RelocateAsync(
		DriveMirrorRelocationCandidate candidate,
		CancellationToken ct)
	{
		var drive = await GetDriveAsync(candidate.TenantId, candidate.UserId, ct).ConfigureAwait(false);

		var getRequest = drive.Files.Get(candidate.DriveFileId);
		// Only these fields are fetched; parents and trashed drive the decisions below.
		getRequest.Fields = "id,name,parents,trashed";
		getRequest.SupportsAllDrives = true;

		global::Google.Apis.Drive.v3.Data.File file;
		try
		{
			file = await getRequest.ExecuteAsync(ct).ConfigureAwait(false);
		}
		catch (global::Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
		{
			// Only a 404 maps to FileNotFound; any other API error propagates to the caller.
			return new DriveRelocationResult(DriveRelocationStatus.FileNotFound, null, null);
		}

		if (file.Trashed == true)
		{
			return new DriveRelocationResult(DriveRelocationStatus.FileTrashed, null, null);
		}

		var destinationId = await GetMonthFolderAsync(drive, candidate, ct).ConfigureAwait(false);
		// A null parent list counts as empty, so the in-place check fails and there is nothing to
		// remove.
		var currentParents = file.Parents ?? Array.Empty<string>();
		// The file is in place only when the destination is its sole parent; parents [A, D] with
		// destination D is not in place, and the update below removes A.
		var inPlace = currentParents.Count == 1
			&& string.Equals(currentParents[0], destinationId, StringComparison.Ordinal);
		var newName = DriveMirrorFileName.WithIssueDate(file.Name, candidate.IssueDate);
		// A null new name means no rename is needed, so with the parent already correct no request
		// is sent.
		if (inPlace && newName is null)
		{
			return new DriveRelocationResult(DriveRelocationStatus.AlreadyInPlace, destinationId, null);
		}

		// When no rename is needed Name stays null, and the client omits null fields, so the
		// existing name is kept.
		var update = drive.Files.Update(new global::Google.Apis.Drive.v3.Data.File { Name = newName }, candidate.DriveFileId);
		update.SupportsAllDrives = true;
		update.Fields = "id,name,parents";
		if (!inPlace)
		{
			update.AddParents = destinationId;
			// Every parent other than the destination is removed, joined with commas as
			// RemoveParents expects.
			var remove = currentParents.Where(p => !string.Equals(p, destinationId, StringComparison.Ordinal)).ToArray();
			if (remove.Length > 0)
			{
				update.RemoveParents = string.Join(",", remove);
			}
		}

		await update.ExecuteAsync(ct).ConfigureAwait(false);
		// DateRenamed means only the name changed; Moved covers a parent change with or without a
		// rename.
		return new DriveRelocationResult(
			inPlace ? DriveRelocationStatus.DateRenamed : DriveRelocationStatus.Moved,
			destinationId,
			newName);
	}

	private async Task<DriveService> GetDriveAsync(string tenantId, string userId, CancellationToken ct)
	{
		if (_drives.TryGetValue((tenantId, userId), out var existing))
		{
			return existing;
		}

		// The client is created once per tenant and user on first use and reused afterwards.
		var drive = await _auth.CreateAsync(tenantId, userId, ct).ConfigureAwait(false);
		_drives[(tenantId, userId)] = drive;
		return drive;
	}

	private async Task<string> GetMonthFolderAsync(
		DriveService drive,
		DriveMirrorRelocationCandidate c,
		CancellationToken ct)
	{
		var monthKey = (c.TenantId, c.UserId, c.TargetYear, c.TargetMonth);
		if (_monthFolders.TryGetValue(monthKey, out var cached))
		{
			return cached;
		}

		var rootKey = (c.TenantId, c.UserId);
		// The tenant root is resolved once per tenant and user and then shared by every month
		// folder beneath it.
		if (!_rootIds.TryGetValue(rootKey, out var rootId))
		{
			rootId = await _roots.ResolveTenantRootFolderIdAsync(drive, c.TenantId, c.UserId, ct).ConfigureAwait(false);
			_rootIds[rootKey] = rootId;
		}

		cached = await _folders.EnsureMonthFolderIdUnderRootAsync(
				drive,
				rootId,
				c.TargetYear,
				c.TargetMonth,
				ct)
			.ConfigureAwait(false);
		_monthFolders[monthKey] = cached;
		return cached;
	}
}
