using PririVel.Domain.Metering;

namespace PririVel.Application.Invoices;

/// <summary>
/// Resultado de extracción de datos de una factura. ExtractedJson: JSON serializado (p. ej. resultado de Gemini). Usage: snapshot opcional para medición.
/// </summary>
public sealed class InvoiceExtractionResult
{
    /// <summary>Requerido; nunca null en código cliente.</summary>
    public required string ExtractedJson { get; init; }
    /// <summary>Snapshot de uso (p. ej. Gemini) para registro y cálculo de coste; opcional para compatibilidad.</summary>
    public GeminiUsageSnapshot? Usage { get; init; }
}
