namespace PririVel.Options;

/// <summary>
/// Postmark email settings, bound by the host from the "Postmark" section. BaseAddress is the API
/// root that /email is posted under; ServerToken goes in the X-Postmark-Server-Token header and
/// FromAddress is the sender of every message.
/// </summary>
public sealed class PostmarkOptions
{
    public string BaseAddress { get; set; } = "https://api.postmarkapp.com";
    public string? ServerToken { get; set; }
    public string? FromAddress { get; set; }
}
