/*
 * Issues and checks OAuth tokens. Authorization-code redemption and refresh-token rotation both
 * return a token issue, while grant validation for exchange and the active-grant check work by
 * grant id.
 */
using PririVel.Domain.OAuth;

namespace PririVel.Abstractions.Application
{
    public interface IOAuthTokenService
    {
        Task<OAuthTokenIssue> RedeemAuthorizationCodeAsync(
            OAuthCodeRedemption request, CancellationToken ct);

        Task<OAuthTokenIssue> RotateRefreshTokenAsync(
            OAuthRefreshRequest request, CancellationToken ct);

        Task<OAuthGrantExchangeResult> ValidateGrantForExchangeAsync(
            Guid grantId,
            string resource,
            IReadOnlyCollection<string> scopes,
            CancellationToken ct);

        Task<bool> IsGrantActiveAsync(Guid grantId, CancellationToken ct);
    }
}
