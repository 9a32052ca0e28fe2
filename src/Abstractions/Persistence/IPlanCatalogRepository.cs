using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Plans own ordered versions; writes that touch versions lock the parent plan row so concurrent
/// edits serialize.
/// </summary>
public interface IPlanCatalogRepository
{
    /// <summary>Plans of the requested audience with their versions, newest
    /// version first (drafts and published included — the admin sees both).</summary>
    Task<IReadOnlyList<PlanWithVersions>> ListAsync(PlanAudience audience, CancellationToken ct);

    /// <summary>
    /// Null when the plan does not exist; the result carries both draft and published versions.
    /// </summary>
    Task<PlanWithVersions> GetAsync(Guid planId, CancellationToken ct);

    /// <summary>SELECT ... FOR UPDATE on the plan row; every version write
    /// URA-locks the parent, so two concurrent modals serialize.
    /// False when the plan does not exist.</summary>
    Task<bool> LockPlanAsync(Guid planId, CancellationToken ct);

    /// <summary>Case-insensitive code check for the create uniqueness rule
    /// (codes are org invariants, not display data).</summary>
    Task<bool> CodeExistsAsync(PlanAudience audience, string code, CancellationToken ct);

    /// <summary>Creates the plan + its first DRAFT v1 in ONE transaction.
    /// The service has already validated terms and rejected a
    /// duplicate Stripe PRODUCT identifier.</summary>
    Task CreatePlanAsync(
        PlanRecord plan,
        PlanVersionRecord firstDraft,
        string actorUserId,
        CancellationToken ct);

    /// <summary>Edits the identity fields of an existing plan (rename,
    /// visibility). Only identity fields are mutable after creation — the
    /// code is immutable because it is the durable key the storefront and
    /// the assignment modals hydrate from. False when the plan does not
    /// exist.</summary>
    Task<bool> UpdatePlanAsync(
        Guid planId, string name, string description, PlanVisibility visibility, CancellationToken ct);

    /// <summary>
    /// Changes lifecycle status only; returns false when the plan does not exist, and identity
    /// fields go through UpdatePlanAsync.
    /// </summary>
    Task<bool> SetPlanStatusAsync(Guid planId, PlanStatus status, CancellationToken ct);

    /// <summary>
    /// By-id read that does not check expiry; callers evaluate draft validity against their own
    /// injected instant.
    /// </summary>
    Task<PlanVersionRecord> GetVersionAsync(Guid versionId, CancellationToken ct);

    /// <summary>Atomically creates the next DRAFT version: the plan row is
    /// locked, any existing draft is surfaced by UNIQUE as a conflict
    /// (returns the existing draft instead), and new versions inherit the
    /// LATEST published terms as version 1's default.</summary>
    Task<PlanVersionRecord> TryCreateDraftAsync(
        Guid planId, PlanVersionRecord terms, string actorUserId, CancellationToken ct);

    /// <summary>Updates a draft's terms; false when the version is missing
    /// or no longer a draft (by-id writes are clock-blind — expiry is
    /// evaluated by the caller against its injected instant).</summary>
    Task<bool> TryUpdateDraftAsync(
        Guid versionId,
        decimal? priceAmount,
        string currency,
        string stripePriceId,
        string stripePriceIdAnnual,
        IReadOnlyDictionary<string, int?> limits,
        string notes,
        CancellationToken ct);

    /// <summary>Hard-deletes a draft version — the abort path when the
    /// Stripe integration could not be wired (a manually
    /// invented price id is never a substitute for a provisioned price).
    /// Drafts are unpinned by construction; false when missing/non-draft.</summary>
    Task<bool> TryDeleteDraftAsync(Guid versionId, CancellationToken ct);

    /// <summary>Publishes a draft IF the plan still has audience capacity:
    /// published versions referencing the plan, plus explicit direct
    /// subscribers of its code, must stay within cap_max.
    /// False when the version is not a live draft.</summary>
    Task<bool> TryPublishAsync(Guid versionId, string actorUserId, CancellationToken ct);

    /// <summary>Suggestion guard for the Stripe id modal — the partial
    /// unique indexes are the hard invariant; this is the friendly 400.</summary>
    Task<bool> StripePriceUsedByOtherPlanAsync(string stripePriceId, Guid planId, CancellationToken ct);

    /// <summary>
    /// Makes a tenant eligible for a plan; the actor id is recorded for audit.
    /// </summary>
    Task AddEligibilityAsync(Guid planId, string tenantId, string actorUserId, CancellationToken ct);
    /// <summary>
    /// False when there was no eligibility row to remove.
    /// </summary>
    Task<bool> RemoveEligibilityAsync(Guid planId, string tenantId, CancellationToken ct);

    /// <summary>Per-version pin counts (the retire/eliminate re-pointing list).</summary>
    Task<IReadOnlyDictionary<Guid, int>> CountPinsAsync(Guid planId, CancellationToken ct);

    /// <summary>Subscribers with no pin — indeterminate capacity, widens the
    /// impact preview and blocks eliminate.</summary>
    Task<int> CountUnpinnedSubscribersAsync(Guid planId, CancellationToken ct);

    /// <summary>Explicit MANUAL subscribers of a plan code (tenant_feature
    /// for business clients, its accounting_plan_id column for firms).
    /// `planCode` is the immutable plan key read from the source
    /// `platform_plan_dictionary` SELECT — never a plan-id-derived literal.
    /// `active = false` rows contribute 0.</summary>
    Task<int> CountDirectSubscribersAsync(string planCode, CancellationToken ct);

    /// <summary>Firm-level direct free-modality subscribers. Capacity pinning
    /// reflects assignment/industry mode, not modality, and therefore treats
    /// the absent catalog version as pending re-pinning.</summary>
    Task<int> CountFreeFirmsAsync(CancellationToken ct);

    /// <summary>Pinned version of a firm, null for unpinned legacy tenants.</summary>
    Task<Guid?> GetPinAsync(string accountingTenantId, CancellationToken ct);

    /// <summary>Explicit pin write — ONLY the approved-datetime contract
    /// edit and the eliminate re-pointing call this; the reassignment
    /// 3-way choose/revert/upgrade suggestion never writes it in this slice.
    /// Caller has row-locked the firm (first writer wins).</summary>
    Task SetPinAsync(string accountingTenantId, Guid versionId, string actorUserId, CancellationToken ct);

    /// <summary>Moves every firm pinned to one version to another (the
    /// administrator action; the firms' own 3-way suggestion remains the
    /// deferred product slice); returns the number of firms moved.</summary>
    Task<int> MigratePinsAsync(Guid fromVersionId, Guid toVersionId, string actorUserId, CancellationToken ct);
}
