namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Application-layer view of webhook feature availability. The default
    /// implementation reads LibAuth’s feature catalog over HTTP; the cached
    /// state stays in LibAuth — this port is the
    /// consumer-side seam.
    /// </summary>
    public interface IWebhookFeatureGate
    {
        /// <summary>
        /// Async because the default implementation reads LibAuth's feature catalog over HTTP.
        /// </summary>
        Task<WebhookFeatureGateResult> EvaluateAsync(string tenantId, CancellationToken ct);
    }
}
