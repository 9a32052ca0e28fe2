/*
 * Turns an alias suggestion from an imported bank line into a stored proposal pending review. It
 * validates and trims the draft, then normalizes the pattern. If a proposal with the same tenant,
 * normalized pattern and canonical counterparty already exists, that one is returned instead.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

/// <summary>
/// What a resolver saw on one imported line and would like to turn into an alias rule.
/// </summary>
public sealed class BankMovementCounterpartyAliasProposalDraft
{
    public string TenantId { get; set; } = string.Empty;
    public Guid SourceImportId { get; set; }
    public int SourceLineNo { get; set; }
    public string Pattern { get; set; } = string.Empty;
    public string? DisplayCounterparty { get; set; }
    public string CanonicalCounterparty { get; set; } = string.Empty;
    public string? OperationType { get; set; }
    public string? SuggestedCategory { get; set; }
    public string[]? SuggestedTags { get; set; }
    /// <summary>
    /// Clamped to 0–1 when stored; for example 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    public decimal Confidence { get; set; }
}

/// <summary>
/// Records an alias suggestion for review. A suggestion whose normalized pattern and canonical
/// counterparty were already proposed returns the existing proposal unchanged, so a rejected
/// suggestion is not raised again.
/// </summary>
public sealed class BankMovementCounterpartyAliasProposalService : IBankMovementCounterpartyAliasProposalService
{
    private readonly IBankMovementCounterpartyAliasProposalRepository _proposals;

    public BankMovementCounterpartyAliasProposalService(IBankMovementCounterpartyAliasProposalRepository proposals)
    {
        _proposals = proposals;
    }

    public async Task<BankMovementCounterpartyAliasProposal> TryProposeAsync(
        BankMovementCounterpartyAliasProposalDraft draft,
        CancellationToken ct)
    {
        // Tenant, canonical counterparty and pattern are checked in that order, and each failure
        // throws before any repository call.
        ArgumentNullException.ThrowIfNull(draft);
        if (string.IsNullOrWhiteSpace(draft.TenantId))
            throw new InvalidOperationException("TenantId is required.");

        var canonical = (draft.CanonicalCounterparty ?? string.Empty).Trim();
        if (canonical.Length == 0)
            throw new InvalidOperationException("CanonicalCounterparty is required.");

        var pattern = (draft.Pattern ?? string.Empty).Trim();
        // A pattern the normalizer returns null for counts as missing.
        var normalizedPattern = BankStatementDescriptionNormalizer.NormalizePattern(pattern)
                                ?? throw new InvalidOperationException("Pattern is required.");

        var tenantId = draft.TenantId.Trim();
        // The lookup key is built from the trimmed tenant, the normalized pattern and the trimmed
        // counterparty, so drafts that differ only in surrounding spaces hit the same proposal.
        var existing = await _proposals.GetByFingerprintAsync(tenantId, normalizedPattern, canonical, ct);
        if (existing is not null)
            return existing;

        // The display name falls back to the canonical counterparty, and the trimmed raw pattern
        // is kept beside its normalized form.
        return await _proposals.UpsertAsync(new BankMovementCounterpartyAliasProposal
        {
            TenantId = tenantId,
            SourceImportId = draft.SourceImportId,
            SourceLineNo = draft.SourceLineNo,
            Pattern = pattern,
            NormalizedPattern = normalizedPattern,
            DisplayCounterparty = string.IsNullOrWhiteSpace(draft.DisplayCounterparty) ? canonical : draft.DisplayCounterparty.Trim(),
            CanonicalCounterparty = canonical,
            OperationType = draft.OperationType,
            SuggestedCategory = BankMovementClassificationCategories.NormalizeCategory(draft.SuggestedCategory),
            SuggestedTags = draft.SuggestedTags is null
                ? null
                : BankMovementClassificationCategories.FilterAllowedTags(draft.SuggestedTags).ToArray(),
            Confidence = Math.Clamp(draft.Confidence, 0m, 1m),
            ReviewStatus = BankMovementCounterpartyAliasProposalReviewStatus.Pending
        }, ct);
    }
}
