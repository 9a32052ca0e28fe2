namespace PririVel.Domain.Invoices;

/// <summary>One processed supplier invoice as a dedupe candidate, with
/// the evidence fields its match reason needs.</summary>
public sealed record DocumentEvidenceCandidateRow(
    Guid Id,                 // DocumentFileId
    string DocType,
    DateOnly? IssueDate,
    string? SupplierName,
    string? SupplierNif,     // raw NIF
    string? InvoiceNumber,
    string? Atcud,           // raw ATCUD
    decimal? TotalAmount,
    string? Currency,
    bool HeaderTextHit,
    string? DescriptionExcerpt,
    double? DescriptionRank);
