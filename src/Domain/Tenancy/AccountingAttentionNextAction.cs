namespace PririVel.Domain.Tenancy;

// Concrete next action for each attention category: the same categories as
// AccountingAttentionCategory but with imperative naming — the category says
// what is pending, this says what the accounting practice should do. There
// is no open catch-all member, so an unmapped category fails to compile.
public enum AccountingAttentionNextAction
{
    /// <summary>
    /// Declaration order matches AccountingAttentionCategory member for member, so values 0 to 2
    /// correspond: failed docs, missing, requested.
    /// </summary>
    ReviewFailedDocuments,
    RequestMissingDocuments,
    FollowUpRequestedDocuments,
}
