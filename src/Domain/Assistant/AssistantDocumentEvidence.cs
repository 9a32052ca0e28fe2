namespace PririVel.Domain.Assistant;

/// <summary>
/// One ranked document returned as evidence for an assistant answer.
/// </summary>
/// <param name="DocumentId">Stable document id.</param>
/// <param name="DocumentType">Document type.</param>
/// <param name="Date">Document date when available.</param>
/// <param name="Supplier">Counterparty name, supplier or client.</param>
/// <param name="SupplierNif">Counterparty NIF/NIPC.</param>
/// <param name="InvoiceNumber">Local or issuer invoice number.</param>
/// <param name="Atcud">ATCUD code when available.</param>
/// <param name="Amount">Document total when available.</param>
/// <param name="Currency">Currency code.</param>
/// <param name="MatchReasons">Why this row matched the query.</param>
/// <param name="Excerpt">Display excerpt.</param>
/// <param name="RetrievalMethod">Retrieval method used to produce this row.</param>
/// <param name="Rank">Rank in returned order.</param>
public sealed record AssistantDocumentEvidence(
    string DocumentId,
    string DocumentType,
    DateOnly? Date,
    string? Supplier,
    string? SupplierNif,
    string? InvoiceNumber,
    string? Atcud,
    decimal? Amount,
    string? Currency,
    IReadOnlyList<AssistantDocumentMatchReason> MatchReasons,
    string? Excerpt,
    AssistantRetrievalMethod RetrievalMethod,
    int Rank);
