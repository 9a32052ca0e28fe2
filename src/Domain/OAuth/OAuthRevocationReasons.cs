/*
 * Snake_case string codes for why a grant is revoked: by the user or client, code or refresh
 * replay, failed code verification, account deletion, or a disabled user.
 */
namespace PririVel.Domain.OAuth;

public static class OAuthRevocationReasons
{
    public const string UserRevoked = "user_revoked";
    public const string ClientRevoked = "client_revoked";
    public const string CodeReplay = "code_replay";
    public const string CodeVerificationFailed = "code_verification_failed";
    public const string RefreshReplay = "refresh_replay";
    public const string AccountDeleted = "account_deleted";
    public const string UserDisabled = "user_disabled";
}
