/*
 * Holds everything known about one uploaded or detected document. That covers its storage and
 * Drive sync state, its processing status and errors, the fields and lines taken from extraction,
 * and its payment-match links. InvoiceFileLifecycle folds the status values into three groups:
 * Completed, RequiresAttention and Processing.
 */
using PririVel.Domain.Exports;

namespace PririVel.Domain.Invoices;

public sealed class InvoiceFile
{
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;

    public string DriveFileId { get; set; } = string.Empty;
    public string? DriveFolderId { get; set; }
    public string? DriveFileUrl { get; set; }

    public bool IsDriveSynced { get; set; }
    public bool CanSyncToDrive { get; set; }
    public string? DriveSyncErrorReason { get; set; }
    public string? DriveSyncStatus { get; set; }
    public InvoiceFileSource Source { get; set; }
    public string? FileUrl { get; set; }
    public string? DeliveryPdfUrl { get; set; }
    public string? FileLocalPath { get; set; }
    public string? DeliveryPdfStatus { get; set; }
    public DateTime? DriveCreatedUtc { get; set; }
    public DateTime? DetectedUtc { get; set; }
    public InvoiceFileStatus Status { get; set; }
    public DateTimeOffset? StatusUpdatedUtc { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Computed on each read from ErrorMessage through DocumentFailureMessages.ClientMessage. It is
    /// not stored, so setting ErrorMessage changes it too.
    /// </summary>
    public string? ClientErrorMessage => DocumentFailureMessages.ClientMessage(ErrorMessage);
    public string OriginalFileName { get; set; } = string.Empty;
    public string CurrentFileName { get; set; } = string.Empty;
    public string? ContentSha256 { get; set; }

    public string? ExtractedJson { get; set; }
    public InvoiceDocType? DocType { get; set; }
    public string? InvoiceNumber { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? PaymentDueDate { get; set; }
    public string? Atcud { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierNif { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerNif { get; set; }
    public decimal? NetAmount { get; set; }
    public decimal? VatAmount { get; set; }
    public decimal? TotalAmount { get; set; }
    public decimal? TotalDebits { get; set; }
    public int ReprocessCount { get; set; }
    /// <summary>
    /// Defaults to "EUR", which matches the mapper's fallback when the extraction has no currency
    /// string.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public bool? IsInvoice { get; set; }
    public decimal? Confidence { get; set; }
    /// <summary>
    /// Starts as an empty array, so readers can enumerate it without a null check unless a caller
    /// assigns null.
    /// </summary>
    public IReadOnlyList<string> Issues { get; set; } = Array.Empty<string>();

    public Guid? MatchedInvoiceLineId { get; set; }
    public string? PaymentReference { get; set; }

    public Guid? MatchId { get; set; }
    public decimal? AmountDifference { get; set; }
    public Guid? MatchedMovementLineId { get; set; }

    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
    /// <summary>
    /// The mapper replaces this list with lines numbered from 1 in extraction order.
    /// </summary>
    public List<InvoiceLine> Lines { get; set; } = new();
}

public static class InvoiceFileLifecycle
{
    /// <summary>
    /// Persisted maps to Completed and failed maps to RequiresAttention. Every other value, whether
    /// listed in ProcessingStatuses or not, falls to Processing.
    /// </summary>
    public static InvoiceFileLifecycleGroup Classify(InvoiceFileStatus status) => status switch
    {
        InvoiceFileStatus.persisted => InvoiceFileLifecycleGroup.Completed,
        InvoiceFileStatus.failed => InvoiceFileLifecycleGroup.RequiresAttention,
        _ => InvoiceFileLifecycleGroup.Processing,
    };

    /// <summary>
    /// True only for persisted and failed, the two statuses Classify puts outside Processing.
    /// </summary>
    public static bool IsTerminal(InvoiceFileStatus status) => Classify(status) != InvoiceFileLifecycleGroup.Processing;

    /// <summary>
    /// An explicit list for callers that need the statuses themselves. Classify does not read it,
    /// so the list and the switch must be kept in step by hand.
    /// </summary>
    public static IReadOnlyList<InvoiceFileStatus> ProcessingStatuses { get; } =
        Array.AsReadOnly(new[]
        {
            InvoiceFileStatus.detected,
            InvoiceFileStatus.downloaded,
            InvoiceFileStatus.extracted,
            InvoiceFileStatus.renamed,
            InvoiceFileStatus.manifest_updated,
            InvoiceFileStatus.processing,
            InvoiceFileStatus.file_available,
        });

    public static IReadOnlyList<InvoiceFileStatus> CompletedStatuses { get; } =
        Array.AsReadOnly(new[] { InvoiceFileStatus.persisted });

    public static IReadOnlyList<InvoiceFileStatus> RequiresAttentionStatuses { get; } =
        Array.AsReadOnly(new[] { InvoiceFileStatus.failed });
}
