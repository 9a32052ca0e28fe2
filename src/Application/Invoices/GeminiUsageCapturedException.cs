using PririVel.Domain.Metering;

namespace PririVel.Application.Invoices;

/// <summary>
/// Falha na análise IA que ainda expõe o consumo de Gemini recebido do resolvedor.
/// </summary>
public sealed class GeminiUsageCapturedException : System.Exception
{
    public GeminiUsageSnapshot Usage { get; }

    /// <summary>
    /// Takes the inner message so callers see the original failure text while still reading the
    /// consumed usage.
    /// </summary>
    public GeminiUsageCapturedException(GeminiUsageSnapshot usage, System.Exception inner)
        : base(inner.Message, inner)
    {
        Usage = usage;
    }
}
