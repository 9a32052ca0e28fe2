/*
 * Covers the authorization-request lifecycle: BeginAuthorizationAsync starts a request,
 * GetPendingRequestForUserAsync fetches its consent view for a user, and DecideAsync records that
 * user's approve or deny.
 */
using PririVel.Domain.OAuth;

namespace PririVel.Abstractions.Application
{
    public interface IOAuthAuthorizationService
    {
        Task<OAuthAuthorizationStart> BeginAuthorizationAsync(
            OAuthAuthorizationInput input,
            CancellationToken ct);

        Task<OAuthConsentView?> GetPendingRequestForUserAsync(
            Guid requestId,
            string userId,
            CancellationToken ct);

        Task<OAuthDecision> DecideAsync(
            Guid requestId,
            string userId,
            bool approve,
            CancellationToken ct);
    }
}
