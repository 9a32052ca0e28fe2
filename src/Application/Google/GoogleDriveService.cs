/*
 * Stores a tenant user's Drive connection record and runs Drive operations with a caller-supplied
 * access token: listing and reading folders, uploading, deleting, and building a folder tree.
 * EnsureFiscalRecordsStructureAsync finds or creates one root folder tagged through appProperties.
 * It then ensures company, year and month folders beneath it, in that order, creating each only
 * when no untrashed folder with that name exists under its parent. Token-based methods build a
 * fresh DriveService through CreateDriveClient, while the overloads that take a DriveService let
 * callers reuse one client. Values are escaped before being placed in Drive query strings.
 */
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Text;
using PririVel.Domain.Tenancy;
using PririVel.Google.Drive;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Google;

public sealed class GoogleDriveService : IGoogleDriveFileService
{
	private const string FolderMimeType = "application/vnd.google-apps.folder";
	private const string AppRootFolderName = "FiscalRecords";
	/// <summary>
	/// FindOrCreateAppRootAsync searches for this "owner" app property value, so it must match what
	/// root creation writes.
	/// </summary>
	private const string AppOwnerPropertyValue = "fiscal-records";
	/// <summary>
	/// Written as the root's "type" app property, and also used by BuildFoldersQuery as the parent
	/// when none is given, where Drive reads 'root' as the user's My Drive root.
	/// </summary>
	private const string AppRootFolderTypeValue = "root";
	private readonly IUnitOfWork _uow;
	private readonly ITenantDriveConnectionRepository _repo;
	private readonly ILogger<GoogleDriveService> _logger;
	/// <summary>
	/// Optional endpoint override from configuration; when it is null the client uses its default
	/// endpoint.
	/// </summary>
	private readonly string? _driveBaseUri;

	public GoogleDriveService(IUnitOfWork uow, ITenantDriveConnectionRepository repo, ILogger<GoogleDriveService> logger, IConfiguration config)
	{
		_uow = uow;
		_repo = repo;
		_logger = logger;
		_driveBaseUri = config["Google:Drive:BaseUri"];
	}

	public async Task ConnectAsync(string tenantId, string userId, string rootFolder, CancellationToken ct)
	{
		_uow.Begin();
		var conn = new TenantDriveConnection
		{
			TenantId = tenantId,
			UserId = userId,
			RootFolderName = rootFolder,
			RootFolderId = rootFolder,
			IsEnabled = true
		};
		// The upsert runs inside the unit of work, and Commit is reached only if the upsert does
		// not throw.
		await _repo.UpsertAsync(conn, ct);
		_uow.Commit();
	}

	public Task<TenantDriveConnection?> GetAsync(string tenantId, string userId, CancellationToken ct)
		=> _repo.GetByTenantAndUserAsync(tenantId, userId, ct);

	public DriveService CreateDriveClient(string accessToken)
	{
		// The credential wraps a bare access token with no refresh, so an expired token fails on
		// the first request.
		var credential = GoogleCredential.FromAccessToken(accessToken);
		return new DriveService(new BaseClientService.Initializer
		{
			HttpClientInitializer = credential,
			ApplicationName = "PririVel",
			BaseUri = _driveBaseUri
		});
	}

	public async Task<DriveFolderStructureResult> EnsureFiscalRecordsStructureAsync(
		string accessToken,
		string companyNif,
		DateTime referenceDateUtc,
		CancellationToken ct)
	{
		var drive = CreateDriveClient(accessToken);
		var companyFolderName = NormalizeCompanyNif(companyNif);
		// Always resolve to a single app-owned root to avoid duplicates.
		var fiscalRootId = await FindOrCreateAppRootAsync(drive, ct);
		// The company folder is the trimmed NIF, and its id is returned as the root id rather than
		// the app root's id.
		var rootFolderId = await EnsureChildFolderAsync(drive, fiscalRootId, companyFolderName, ct);
		// The year folder is named with the year's plain number text, and the month folder beneath
		// it with PortugueseMonthName.FromDate.
		var yearFolderId = await EnsureChildFolderAsync(drive, rootFolderId, referenceDateUtc.Year.ToString(), ct);
		var monthFolderId = await EnsureChildFolderAsync(drive, yearFolderId, PortugueseMonthName.FromDate(referenceDateUtc), ct);
		return new DriveFolderStructureResult(rootFolderId, yearFolderId, monthFolderId);
	}

	public async Task<List<DriveFolderItem>> ListFoldersAsync(
		string accessToken,
		string? parentFolderId,
		CancellationToken ct)
	{
		var drive = CreateDriveClient(accessToken);
		var q = BuildFoldersQuery(parentFolderId);

		var req = drive.Files.List();
		req.Fields = "files(id,name,mimeType,parents),incompleteSearch";
		// Only one page of up to 200 folders is read, because no next-page token is followed.
		req.PageSize = 200;
		req.Q = q;
		req.Spaces = "drive";
		req.Corpora = "user";
		req.IncludeItemsFromAllDrives = false;
		req.SupportsAllDrives = false;

		var resp = await req.ExecuteAsync(ct);
		var files = resp.Files ?? new List<global::Google.Apis.Drive.v3.Data.File>();

		// Results are sorted by name with the default string comparer, and ParentId takes only the
		// first parent.
		return files
			.Select(f => new DriveFolderItem { Id = f.Id, Name = f.Name, ParentId = f.Parents?.FirstOrDefault() })
			.OrderBy(f => f.Name)
			.ToList();
	}

	public async Task<DriveFolderItem?> GetFolderAsync(
		string accessToken,
		string folderId,
		CancellationToken ct)
	{
		var drive = CreateDriveClient(accessToken);

		var req = drive.Files.Get(folderId);
		req.Fields = "id,name,parents,mimeType";

		var f = await req.ExecuteAsync(ct);
		if (f is null)
		{
			return null;
		}

		// An item that exists but is not a folder yields null, the same result as no item.
		if (!string.Equals(f.MimeType, FolderMimeType, StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		return new DriveFolderItem
		{
			Id = f.Id,
			Name = f.Name,
			ParentId = f.Parents?.FirstOrDefault()
		};
	}

	public async Task<DriveUploadResult> UploadFileAsync(
		string accessToken,
		string folderId,
		string fileName,
		Stream content,
		string contentType,
		CancellationToken ct = default)
	{
		var drive = CreateDriveClient(accessToken);
		return await UploadFileAsync(drive, folderId, fileName, content, contentType, ct);
	}

	public async Task<DriveUploadResult> UploadFileAsync(
		DriveService drive,
		string folderId,
		string fileName,
		Stream content,
		string contentType,
		CancellationToken ct = default)
	{
		var metadata = new global::Google.Apis.Drive.v3.Data.File
		{
			Name = fileName,
			Parents = new[] { folderId }
		};

		var request = drive.Files.Create(metadata, content, contentType);
		request.Fields = "id,name,parents,createdTime";

		// UploadAsync reports failure through its status instead of throwing, so any status other
		// than Completed becomes an exception carrying the underlying message when there is one.
		var result = await request.UploadAsync(ct);
		if (result.Status != UploadStatus.Completed)
		{
			throw new InvalidOperationException($"Drive upload failed: {result.Exception?.Message ?? result.Status.ToString()}");
		}

		// The created file's metadata comes from ResponseBody, and an absent body is treated as a
		// failure.
		var response = request.ResponseBody ?? throw new InvalidOperationException("Drive empty upload response.");
		return new DriveUploadResult(
			response.Id,
			response.Name,
			response.Parents?.FirstOrDefault(),
			response.CreatedTimeDateTimeOffset?.UtcDateTime);
	}

	public async Task DeleteFileAsync(string accessToken, string fileId, CancellationToken ct = default)
	{
		var drive = CreateDriveClient(accessToken);
		await DeleteFileAsync(drive, fileId, ct);
	}

	public async Task DeleteFileAsync(DriveService drive, string fileId, CancellationToken ct = default)
	{
		// In Drive v3 this permanently deletes the file rather than moving it to trash.
		var request = drive.Files.Delete(fileId);
		request.SupportsAllDrives = false;
		await request.ExecuteAsync(ct);
	}

	private async Task<string> FindOrCreateAppRootAsync(DriveService drive, CancellationToken ct)
	{
		// Always prefer the single app-owned root created by this library.
		var ownedRootFilter = $"appProperties has {{ key='owner' and value='{AppOwnerPropertyValue}' }} and trashed = false";
		var ownedRootRequest = drive.Files.List();
		ownedRootRequest.Q = ownedRootFilter;
		ownedRootRequest.Fields = "files(id,name,mimeType,createdTime)";
		ownedRootRequest.PageSize = 10;
		// Oldest first, so when several tagged roots exist the earliest created one is picked each
		// time.
		ownedRootRequest.OrderBy = "createdTime asc";
		ownedRootRequest.Spaces = "drive";
		ownedRootRequest.Corpora = "user";
		ownedRootRequest.IncludeItemsFromAllDrives = false;
		ownedRootRequest.SupportsAllDrives = false;
		var ownedRootResponse = await ownedRootRequest.ExecuteAsync(ct);
		// Trashed roots are filtered out by the query, so a trashed tagged folder is not
		// returned.
		var owned = ownedRootResponse.Files?.FirstOrDefault(f => string.Equals(f.MimeType, FolderMimeType, StringComparison.OrdinalIgnoreCase));
		if (!string.IsNullOrEmpty(owned?.Id))
		{
			return owned.Id;
		}

		// Create exactly one app root folder.
		var metadata = new global::Google.Apis.Drive.v3.Data.File
		{
			Name = AppRootFolderName,
			MimeType = FolderMimeType,
			AppProperties = new Dictionary<string, string>
			{
				["owner"] = AppOwnerPropertyValue,
				["type"] = AppRootFolderTypeValue
			}
		};

		var request = drive.Files.Create(metadata);
		request.Fields = "id,name";

		var created = await request.ExecuteAsync(ct);
		_logger.LogInformation("Created app root folder in Google Drive. RootFolderId={RootFolderId}", created.Id);
		return created.Id;
	}

	private async Task<string> EnsureChildFolderAsync(DriveService drive, string parentFolderId, string folderName, CancellationToken ct)
	{
		// The first matching folder is reused, and only when none exists is a new one created
		// under the parent.
		var existingId = await FindFolderAsync(drive, parentFolderId, folderName, ct);
		if (!string.IsNullOrWhiteSpace(existingId))
		{
			return existingId;
		}

		var metadata = new global::Google.Apis.Drive.v3.Data.File
		{
			Name = folderName,
			MimeType = FolderMimeType,
			Parents = new[] { parentFolderId }
		};

		var request = drive.Files.Create(metadata);
		request.Fields = "id,name";

		var created = await request.ExecuteAsync(ct);
		return created.Id;
	}

	private static async Task<string?> FindFolderAsync(
		DriveService drive,
		string parentFolderId,
		string folderName,
		CancellationToken ct)
	{
		var safeName = EscapeQueryValue(folderName);
		var safeParent = EscapeQueryValue(parentFolderId);
		var query =
			$"mimeType = 'application/vnd.google-apps.folder' and name = '{safeName}' and '{safeParent}' in parents and trashed = false";

		var listRequest = drive.Files.List();
		listRequest.Q = query;
		listRequest.Fields = "files(id,name)";
		// One result is enough because only the first match is used, even when same-named
		// duplicates exist.
		listRequest.PageSize = 1;
		listRequest.Spaces = "drive";
		listRequest.Corpora = "user";
		listRequest.IncludeItemsFromAllDrives = false;
		listRequest.SupportsAllDrives = false;

		var result = await listRequest.ExecuteAsync(ct);
		return result.Files?.FirstOrDefault()?.Id;
	}

	private static string NormalizeCompanyNif(string companyNif)
	{
		// A null NIF stays null after the null-conditional Trim, so it fails the check below along
		// with empty or whitespace input.
		var normalized = companyNif?.Trim();
		if (string.IsNullOrWhiteSpace(normalized))
		{
			throw new InvalidOperationException("Company NIF is required to configure Google Drive folders.");
		}

		return normalized;
	}

	private static string BuildFoldersQuery(string? parentFolderId)
	{
		// With no parent given, the listing shows folders directly under My Drive's root.
		var parent = string.IsNullOrWhiteSpace(parentFolderId) ? AppRootFolderTypeValue : parentFolderId;
		return $"mimeType = '{FolderMimeType}' and '{EscapeQueryValue(parent)}' in parents and trashed = false";
	}

	private static string EscapeQueryValue(string value)
		=> value.Replace("\\", "\\\\").Replace("'", "\\'");
}
