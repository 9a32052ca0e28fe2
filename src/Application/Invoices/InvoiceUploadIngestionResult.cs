/*
 * Holds the input and output shapes for ingesting an uploaded invoice file. The request carries
 * the tenant, the user, the optional accounting ids, the file name, the declared content type and
 * the content stream. The result is built through Accepted, which sets the document id and
 * technical status, or Rejected, which sets a status and a reason.
 */
namespace PririVel.Application.Invoices;

public sealed class InvoiceUploadIngestionRequest
{
    public required string TenantId { get; init; }
    public required string UserId { get; init; }
    public string? AccountingRelationshipId { get; init; }
    public string? AccountingTenantId { get; init; }
    public required string OriginalFileName { get; init; }
    public required string DeclaredContentType { get; init; }
    public required Stream Content { get; init; }
}

public sealed class InvoiceUploadIngestionResult
{
    public required InvoiceUploadIngestionStatus Status { get; init; }
    public string? DocumentId { get; init; }
    public string? TechnicalStatus { get; init; }
    public string? RejectionReason { get; init; }

    public static InvoiceUploadIngestionResult Accepted(string documentId, string technicalStatus)
        => new()
        {
            Status = InvoiceUploadIngestionStatus.Accepted,
            DocumentId = documentId,
            TechnicalStatus = technicalStatus
        };

    /// <summary>
    /// Takes the status from the caller and leaves DocumentId and TechnicalStatus null.
    /// </summary>
    public static InvoiceUploadIngestionResult Rejected(InvoiceUploadIngestionStatus status, string reason)
        => new()
        {
            Status = status,
            RejectionReason = reason
        };
}
