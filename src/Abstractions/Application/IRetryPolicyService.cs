using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Decide el backoff exponencial, intentos consumidos y agotamiento del
    /// outbox de entrega para <c>DeliveryService</c>. El schedule es
    /// <c>base 30s, max 1800s, attempts 5</c>; cambios en estos términos
    /// requieren bumpear el <c>policy_version</c> para que el operador pueda
    /// distinguir el antes/después en el log.
    /// </summary>
    public interface IRetryPolicyService
    {
        int MaxAttempts { get; }
        /// <summary>
        /// now is passed in rather than read from the clock, so the decision is repeatable for a
        /// given attempt count.
        /// </summary>
        DeliveryRetryDecision Evaluate(int currentAttemptCount, DateTimeOffset now);
    }
}
