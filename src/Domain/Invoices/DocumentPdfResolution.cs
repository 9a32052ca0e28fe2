namespace PririVel.Domain.Invoices
{
    /// <summary>
    /// What delivery observes for a document's PDF without mutating: which
    /// artifact exists right now (original bytes vs a generated PDF) or why none
    /// is resolvable.
    /// </summary>
    public sealed record DocumentPdfResolution(
        DocumentPdfResolutionStatus Status,
        string? RelativePath = null,
        string? Reason = null,
        string? SourceKind = null);
}
