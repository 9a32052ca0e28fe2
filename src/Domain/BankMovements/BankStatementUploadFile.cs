/*
 * Tracks one uploaded bank statement file through processing: where it is stored, its content
 * hash, status, attempt timing, the resulting import id and metering details. A page type for
 * listing uploads sits alongside it. Status starts as pending and SourceType as "upload".
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankStatementUploadFile
{
    /// <summary>
    /// A limit of 3 attempts exposed as a constant; AttemptCount is a separate counter that this
    /// class never compares against it.
    /// </summary>
    public const int MaxProcessingAttempts = 3;

    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string SourceType { get; set; } = "upload";
    public string SourceId { get; set; } = string.Empty;
    public string? OriginalFileName { get; set; }
    public string? FileUrl { get; set; }
    public string? FileLocalPath { get; set; }
    public string? MimeType { get; set; }
    public string Currency { get; set; } = "EUR";
    public string? ContentSha256 { get; set; }
    public BankStatementUploadStatus Status { get; set; } = BankStatementUploadStatus.pending;
    public int AttemptCount { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public DateTimeOffset? ProcessingStartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public Guid? ImportId { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
    /// <summary>
    /// The metering fields are all nullable and start unset.
    /// </summary>
    public string? MeteredFirmTenantId { get; set; }
    public DateTimeOffset? MeteredPeriodStartUtc { get; set; }
    public int? MeteredLines { get; set; }
}

public sealed class BankStatementUploadListPage
{
    public IReadOnlyList<BankStatementUploadFile> Items { get; init; } = Array.Empty<BankStatementUploadFile>();
    /// <summary>
    /// Set separately from Items, so it need not equal Items.Count.
    /// </summary>
    public int Total { get; init; }
}
