/*
 * Evaluates registration risk from an email address and returns a decision.
 */
using PririVel.Domain.Security;

namespace PririVel.Abstractions.Application
{
    public interface IRegistrationRiskPolicyService
    {
        Task<RegistrationRiskDecision> EvaluateAsync(string email, CancellationToken ct);
    }
}
