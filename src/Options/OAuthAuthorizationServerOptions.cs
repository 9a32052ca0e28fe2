/*
 * Settings for an OAuth authorization server: an issuer and a list of resources, each paired with
 * a namespace. Defaults are 10-minute requests, 60-second codes and a 14-day absolute refresh
 * limit, with retention of 24 hours for requests and 7 days for refresh.
 */
namespace PririVel.Options;

public sealed class OAuthAuthorizationServerOptions
{
    public string Issuer { get; set; } = string.Empty;
    public List<OAuthResourceOptions> Resources { get; set; } = new();
    public int RequestTtlMinutes { get; set; } = 10;
    public int CodeTtlSeconds { get; set; } = 60;
    public int RefreshAbsoluteDays { get; set; } = 14;
    public int LastUsedTouchSeconds { get; set; } = 60;
    public int RequestRetentionHours { get; set; } = 24;
    public int RefreshRetentionDays { get; set; } = 7;
}

public sealed class OAuthResourceOptions
{
    public string Resource { get; set; } = string.Empty;
    public string Namespace { get; set; } = string.Empty;
}
