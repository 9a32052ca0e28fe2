namespace PririVel.Domain.OAuth;

/// <summary>What the consent UI needs to render; <see cref="UserIsEligible"/> is
/// false for authenticated-but-non-host sessions (dual-surface: the portal
/// shows a friendly "your host must approve this" panel).</summary>
public sealed record OAuthConsentView(
	Guid RequestId,
	string ClientId,
	string ClientDisplayName,
	string Resource,
	string Namespace,
	IReadOnlyList<string> Scopes,
	DateTimeOffset ExpiresUtc,
	bool UserIsEligible);

/// <summary>Outcome of one consent decision; <see cref="RedirectUrl"/> is the
/// client redirect_uri carrying the code (approve) or error=access_denied
/// (decline), built from the STORED redirect_uri — never a request parameter.</summary>
public sealed record OAuthDecision(OAuthDecisionOutcome Outcome, string? RedirectUrl, Guid? GrantId)
{
	/// <summary>
	/// Shared singleton, not a fresh instance per call; records compare by value, so equality
	/// checks against it still hold for any equal decision. Carries no redirect, so the caller must
	/// render the failure itself.
	/// </summary>
	public static OAuthDecision NotFound { get; } = new(OAuthDecisionOutcome.NotFound, null, null);
	/// <summary>
	/// Also has no RedirectUrl or GrantId; the consent view's UserIsEligible flag is what lets the
	/// UI show the host-approval panel instead.
	/// </summary>
	public static OAuthDecision NotEligible { get; } = new(OAuthDecisionOutcome.NotEligible, null, null);
}

/// <summary>Input to exchanging an authorization code; everything but Code is
/// matched against the stored grant (PKCE-computed, never echoed).</summary>
public sealed record OAuthCodeRedemption(
	string Code,
	string CodeVerifier,
	string RedirectUri,
	string ClientId,
	string? Resource);

/// <summary>Input to rotating a refresh token; the client and resource are
/// matched against the stored grant like every other token call, byte-exact
/// Resource included (the audience is not widenable at the refresh step).</summary>
public sealed record OAuthRefreshRequest(string RefreshToken, string ClientId, string? Resource);

/// <summary>An issued grant (or the failure that prevented it); all optional
/// members are empty on failure.</summary>
public sealed record OAuthTokenIssue(
	OAuthTokenOutcome Outcome,
	Guid? GrantId,
	string? UserId,
	string? ClientId,
	string? Resource,
	IReadOnlyList<string> Scopes,
	string? RefreshToken,
	DateTimeOffset? RefreshExpiresUtc)
{
	/// <summary>
	/// Returns an issue with every optional member null and Scopes an empty array rather than null,
	/// so callers can enumerate Scopes without a null check whatever the outcome. Only the outcome
	/// distinguishes one failure from another.
	/// </summary>
	public static OAuthTokenIssue Failed(OAuthTokenOutcome outcome) =>
		new(outcome, null, null, null, null, Array.Empty<string>(), null, null);
}
