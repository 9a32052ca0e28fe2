/*
 * Defines feedback and next-action kinds, records for feedback, suppressed items and overviews,
 * and a static policy for attention categories. The policy maps each of three categories to a next
 * action and allows not-applicable feedback only for requested documents. It also derives URL-safe
 * SHA-256 keys, one per category and tenant pair and one fingerprinting a set of IDs.
 */
using System.Security.Cryptography;
using System.Text;

namespace PririVel.Domain.Tenancy;

public enum AccountingAttentionFeedbackKind
{
    Snooze,
    NotApplicable,
    DocumentsRequested,
    RequestFollowedUp
}

public enum AccountingAttentionNextAction
{
    ReviewFailedDocuments,
    RequestMissingDocuments,
    FollowUpRequestedDocuments
}

public sealed record AccountingAttentionFeedback(
    Guid Id,
    string AccountingTenantId,
    string ClientTenantId,
    AccountingAttentionCategory Category,
    AccountingAttentionFeedbackKind Kind,
    string? ActorUserId,
    int? SnoozedCount,
    DateTimeOffset? ExpiresUtc,
    DateTimeOffset CreatedUtc,
    string? EvidenceFingerprint = null);

public sealed record AccountingAttentionSuppressedItem(
    AccountingAttentionItem Item,
    AccountingAttentionSuppression Suppression);

public sealed record AccountingAttentionOverview(
    IReadOnlyList<AccountingAttentionItem> Items,
    IReadOnlyList<AccountingAttentionSuppressedItem> Suppressed);

public static class AccountingAttentionPolicy
{
    public static readonly TimeSpan MaxSnooze = TimeSpan.FromDays(30);

    /// <summary>
    /// Any category outside the three mapped ones throws instead of falling back to a default
    /// action.
    /// </summary>
    public static AccountingAttentionNextAction NextActionFor(AccountingAttentionCategory category) => category switch
    {
        AccountingAttentionCategory.DocumentProcessingFailed => AccountingAttentionNextAction.ReviewFailedDocuments,
        AccountingAttentionCategory.EFaturaDocumentMissing => AccountingAttentionNextAction.RequestMissingDocuments,
        AccountingAttentionCategory.EFaturaDocumentRequested => AccountingAttentionNextAction.FollowUpRequestedDocuments,
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, "Unsupported attention category.")
    };

    public static bool AllowsNotApplicable(AccountingAttentionCategory category) =>
        category == AccountingAttentionCategory.EFaturaDocumentRequested;

    public static string ComputeKey(AccountingAttentionCategory category, string accountingTenantId, string clientTenantId)
    {
        // Length prefixes keep tenant pairs apart: ("a|b", "c") gives "3:a|b|1:c" and ("a", "b|c")
        // gives "1:a|3:b|c".
        var canonical = $"v1|{category}|{accountingTenantId.Length}:{accountingTenantId}|{clientTenantId.Length}:{clientTenantId}";
        // Stripping padding and swapping '+' and '/' for '-' and '_' gives the URL-safe alphabet,
        // so a 32-byte hash becomes 43 characters.
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string ComputeEvidenceFingerprint(IEnumerable<Guid> canonicalIds)
    {
        // IDs are formatted as 32 hex digits, deduplicated and sorted ordinally, so input order
        // and repeats do not change the fingerprint.
        var ids = string.Join('|', canonicalIds.Select(id => id.ToString("N")).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("v1|" + ids))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
