namespace PririVel.Domain.Platform;

/// <summary>
/// One plan on the platform-admin plans page: its key, label, monthly credit
/// allowances and optional price.
/// </summary>
public sealed record PlatformPlanView(
    string Key,
    string Label,
    int MonthlyIngestionCredits,
    int MonthlyReprocessCredits,
    decimal? PriceAmount,
    string? Currency);

/// <summary>
/// Global configuration snapshot for the platform-admin config page: the plans,
/// whether firm verification is required before subscribing, and the cap on the
/// pool grant per call.
/// </summary>
public sealed record PlatformConfiguration(
    IReadOnlyList<PlatformPlanView> Plans,
    bool FirmVerificationRequiredToSubscribe,
    int MaxPoolGrantPerCall);
