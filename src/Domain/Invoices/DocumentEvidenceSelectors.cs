namespace PririVel.Domain.Invoices;

/// <summary>
/// The typed evidence facts that narrow a document search.
/// Exact identifiers and structured comparison bounds are evidence
/// the caller asserted; <see cref="Text"/> is free text.
/// </summary>
public sealed record DocumentEvidenceSelectors(
    string? Nif = null,
    string? Atcud = null,
    string? InvoiceNumber = null,
    DateOnly? IssueFrom = null,
    DateOnly? IssueTo = null,
    decimal? Amount = null,
    string? SupplierText = null,
    string? Text = null)
{
    /// <summary>At least one exact identifier (NIF, ATCUD or number) is present.</summary>
    public bool HasExactIdentifier => Nif is not null || Atcud is not null || InvoiceNumber is not null;

    /// <summary>At least one typed evidence (structured or exact) is present.</summary>
    public bool HasStructured =>
        HasExactIdentifier || IssueFrom is not null || IssueTo is not null || Amount is not null || SupplierText is not null;

    /// <summary>Free text is present.</summary>
    public bool HasText => Text is not null;

    /// <summary>Any evidence has been supplied at all.</summary>
    public bool HasAny => HasStructured || HasText;
}
