/*
 * Plain data holders with no behaviour that carry per-user figures for admin e-mail outreach. They
 * cover a user profile with activity and document totals, rows for the user's companies, a
 * candidate snapshot that adds monthly counts and a last-sent time per e-mail kind, a merged
 * candidate profile, two pacing timestamps and logged e-mail entries. Nothing here computes or
 * checks a value, and only the string fields given an initializer start as empty rather than null.
 */
namespace PririVel.Application.Communication;

/// <summary>
/// Counts and totals default to zero and nullable times to null when unset, so an unfilled count
/// reads the same as a real zero while an unfilled date stays distinguishable.
/// </summary>
public sealed class AdminCommunicationProfile
{
    public string UserId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Email { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? LastLoginUtc { get; set; }
    public DateTimeOffset? LastActivityUtc { get; set; }
    public int CompaniesCount { get; set; }
    /// <summary>
    /// Kept apart from CompaniesCount, and nothing here forces it to stay at or below that count.
    /// </summary>
    public int DriveConnectedCompaniesCount { get; set; }
    public int TotalInvoices { get; set; }
    public int TotalReceipts { get; set; }
    /// <summary>
    /// TotalAmount is decimal, unlike the integer counts, so summed amounts keep exact decimal
    /// digits.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public int DocumentsLast30Days { get; set; }
    public int FailedLast30Days { get; set; }
    public DateTimeOffset? LastProcessedUtc { get; set; }
    public string? SelectedPlan { get; set; }
}

/// <summary>
/// TenantId starts empty, while TenantName, Role and PlanKey have no initializer and stay null
/// until set.
/// </summary>
public sealed class AdminCommunicationCompanyRow
{
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; }
    public string Role { get; set; }
    public string PlanKey { get; set; }
    public bool DriveConnected { get; set; }
}

/// <summary>
/// Holds the profile's counts without name, amount, plan or activity fields, and adds month counts
/// and a last-sent time for each e-mail kind.
/// </summary>
public sealed class AdminCommunicationCandidateSnapshot
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? LastLoginUtc { get; set; }
    public int CompaniesCount { get; set; }
    public int DriveConnectedCompaniesCount { get; set; }
    public int TotalInvoices { get; set; }
    public int TotalReceipts { get; set; }
    public int DocumentsLast30Days { get; set; }
    public int FailedLast30Days { get; set; }
    /// <summary>
    /// Side by side, the two month counts allow a month-to-month comparison: 12 now against 20
    /// before is a drop of 8.
    /// </summary>
    public int DocumentsCurrentMonth { get; set; }
    public int DocumentsPreviousMonth { get; set; }
    /// <summary>
    /// Null means no recorded send of that kind. LastAnyEmailSentUtc is its own field and is not
    /// derived here from the per-kind times.
    /// </summary>
    public DateTimeOffset? LastAnyEmailSentUtc { get; set; }
    public DateTimeOffset? LastFeedbackEmailSentUtc { get; set; }
    public DateTimeOffset? LastOnboardCompanyEmailSentUtc { get; set; }
    public DateTimeOffset? LastWeMissYouEmailSentUtc { get; set; }
    public DateTimeOffset? LastPlanOptimizationEmailSentUtc { get; set; }
    public DateTimeOffset? LastDataQualityEmailSentUtc { get; set; }
    public DateTimeOffset? LastFirstValueEmailSentUtc { get; set; }
    public DateTimeOffset? LastLowUsageEmailSentUtc { get; set; }
    public DateTimeOffset? LastMonthCloseEmailSentUtc { get; set; }
    public DateTimeOffset? LastAccountantReadyEmailSentUtc { get; set; }
    public DateTimeOffset? LastFeatureEducationEmailSentUtc { get; set; }
    public DateTimeOffset? LastGrowthTriggerEmailSentUtc { get; set; }
    public DateTimeOffset? LastNoCompanyEmailSentUtc { get; set; }
    public DateTimeOffset? LastConsistencyEmailSentUtc { get; set; }
}

/// <summary>
/// Carries every field of AdminCommunicationProfile and AdminCommunicationCandidateSnapshot in one
/// flat object; none of these classes inherits another, so the shared fields are declared again in
/// each.
/// </summary>
public sealed class AdminCommunicationCandidateProfile
{
    public string UserId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Email { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? LastLoginUtc { get; set; }
    public DateTimeOffset? LastActivityUtc { get; set; }
    public int CompaniesCount { get; set; }
    public int DriveConnectedCompaniesCount { get; set; }
    public int TotalInvoices { get; set; }
    public int TotalReceipts { get; set; }
    public decimal TotalAmount { get; set; }
    public int DocumentsLast30Days { get; set; }
    public int FailedLast30Days { get; set; }
    public int DocumentsCurrentMonth { get; set; }
    public int DocumentsPreviousMonth { get; set; }
    public DateTimeOffset? LastProcessedUtc { get; set; }
    public string? SelectedPlan { get; set; }
    public DateTimeOffset? LastAnyEmailSentUtc { get; set; }
    public DateTimeOffset? LastFeedbackEmailSentUtc { get; set; }
    public DateTimeOffset? LastOnboardCompanyEmailSentUtc { get; set; }
    public DateTimeOffset? LastWeMissYouEmailSentUtc { get; set; }
    public DateTimeOffset? LastPlanOptimizationEmailSentUtc { get; set; }
    public DateTimeOffset? LastDataQualityEmailSentUtc { get; set; }
    public DateTimeOffset? LastFirstValueEmailSentUtc { get; set; }
    public DateTimeOffset? LastLowUsageEmailSentUtc { get; set; }
    public DateTimeOffset? LastMonthCloseEmailSentUtc { get; set; }
    public DateTimeOffset? LastAccountantReadyEmailSentUtc { get; set; }
    public DateTimeOffset? LastFeatureEducationEmailSentUtc { get; set; }
    public DateTimeOffset? LastGrowthTriggerEmailSentUtc { get; set; }
    public DateTimeOffset? LastNoCompanyEmailSentUtc { get; set; }
    public DateTimeOffset? LastConsistencyEmailSentUtc { get; set; }
}

/// <summary>
/// Holds the latest send of any e-mail and the latest send of one template; either is null when no
/// such send is on record.
/// </summary>
public sealed class AdminCommunicationEmailPaceInfo
{
    public DateTimeOffset? LastAnySentUtc { get; set; }
    public DateTimeOffset? LastTemplateSentUtc { get; set; }
}

/// <summary>
/// One logged admin e-mail, without its body; SentByUserId is null when no admin is recorded.
/// </summary>
public sealed class AdminCommunicationEmailLogRow
{
    public DateTimeOffset SentUtc { get; set; }
    /// <summary>
    /// TemplateKey and Subject start empty, never null, while SentByUserId may be null.
    /// </summary>
    public string TemplateKey { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string? SentByUserId { get; set; }
}
