using PririVel.Abstractions.Application;

namespace PririVel.Application.Invoices;

/// <summary>
/// Placeholder extractor that fails explicitly when no concrete
/// <see cref="IInvoiceExtractor"/> has been registered by the host.
/// </summary>
internal sealed class MissingInvoiceExtractor : IInvoiceExtractor
{
    /// <summary>
    /// Always throws, so processing fails loudly until the host registers a real extractor.
    /// </summary>
    public Task<string> ExtractInvoiceJsonAsync(
        byte[] fileBytes,
        string fileName,
        string mimeType,
        CancellationToken ct,
        string? tenantNif)
    {
        throw new InvalidOperationException(
            $"No {nameof(IInvoiceExtractor)} implementation is configured. " +
            $"Register a concrete extractor in the host DI container before processing invoices.");
    }
}
