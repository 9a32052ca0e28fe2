using PririVel.Abstractions.Application;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Default bank statement extractor registration used when no host has configured a real implementation.
/// </summary>
internal sealed class MissingBankStatementExtractor : IBankStatementExtractor
{
    /// <summary>
    /// Always throws, so processing fails loudly until a real extractor is registered rather than
    /// producing empty results.
    /// </summary>
    public Task<string> ExtractBankStatementJsonAsync(
        byte[] fileBytes,
        string fileName,
        string mimeType,
        CancellationToken ct,
        string? tenantNif,
        string? extractionContextJson = null)
        => throw new InvalidOperationException(
            "No IBankStatementExtractor implementation is configured. Register a concrete bank statement extractor in the host DI container before processing statement uploads.");
}
