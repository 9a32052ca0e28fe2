/*
 * Lets platform administrators manage the plans for the entrepreneur and accounting-firm
 * audiences: plan details, versioned terms (drafts, publishing, discarding, moving pinned
 * subscribers between versions), which firms may use restricted plans, and manual assignment of a
 * plan to a tenant. Each public method except Schema first requires the Administrator role through
 * PlatformAccessService. Each mutation checks what it can from the input, then reads, checks and
 * writes inside one unit-of-work cycle, and records an audit entry in that same cycle, so the
 * change and its audit are committed or rolled back together. Most mutations end by rereading the
 * plan through GetAsync, which recounts subscribers per version through SubscribersAsync.
 */
using System.Text.Json;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;
using PririVel.Domain.Platform;

namespace PririVel.Application.Platform;

/// <summary>
/// Planos dos empreendedores e das contabilidades, que o backoffice compõe sem recompilar o
/// produto.
///
/// <para>Tudo o que aqui se escreve pode mudar faturação de clientes, pelo que cada mudança
/// confirmada grava também uma entrada na auditoria da plataforma, na mesma transação.</para>
/// </summary>
public class PlatformPlanService
{
    /// <summary>
    /// Upper bounds are checked after trimming. Names and descriptions are checked by ValidateText,
    /// notes by ValidateTermsAsync, and reasons by AssignAsync and RevokeAssignmentAsync. MaxPrice
    /// is inclusive: 100000 passes and 100000.01 fails.
    /// </summary>
    public const int MaxNameLength = 80;
    public const int MaxDescriptionLength = 400;
    public const int MaxNotesLength = 1000;
    public const int MaxReasonLength = 500;
    public const decimal MaxPrice = 100000m;

    /// <summary>
    /// These messages are shared by several checks, so each rule reads the same wherever it fires.
    /// The free-plan messages cover CreateAsync, UpdatePlanAsync, SetRetiredAsync and
    /// SaveDraftAsync.
    /// </summary>
    private const string FreePlanHasNoPrice =
        "O plano gratuito não tem preço nem price id da Stripe: é o que toda a firma sem subscrição recebe.";

    private const string FreePlanCannotLeave =
        "O plano gratuito é o que toda a firma sem subscrição recebe: não pode ser retirado nem restringido.";

    private const string DirectRestrictedNotSupported =
        "Os planos de empreendedor ainda só podem ser públicos: os restritos (negociados) não são suportados.";

    private readonly PlatformAccessService _access;
    private readonly PlatformAuditService _audit;
    private readonly IPlanCatalogRepository _plans;
    private readonly IAccountingFirmRepository _firms;
    /// <summary>
    /// The only call made on it is Invalidate. That call runs after a successful commit and is
    /// skipped when the work throws.
    /// </summary>
    private readonly AccountingSubscriptionPlanCatalog _catalog;
    private readonly IUnitOfWork _uow;
    private readonly IPlanAssignmentRepository _assignments;
    private readonly ITenantBillingRepository _billing;

    public PlatformPlanService(
        PlatformAccessService access,
        PlatformAuditService audit,
        IPlanCatalogRepository plans,
        IAccountingFirmRepository firms,
        AccountingSubscriptionPlanCatalog catalog,
        IUnitOfWork uow,
        IPlanAssignmentRepository assignments,
        ITenantBillingRepository billing)
    {
        _access = access;
        _audit = audit;
        _plans = plans;
        _firms = firms;
        _catalog = catalog;
        _uow = uow;
        _assignments = assignments;
        _billing = billing;
    }

    /// <summary>
    /// Needs no access check, unlike the other public methods. GetAsync puts the same schema for
    /// the plan's audience into the detail it returns.
    /// </summary>
    public virtual IReadOnlyList<PlanLimitDefinition> Schema(PlanAudience audience) =>
        PlanLimitSchema.For(audience);

    public virtual async Task<IReadOnlyList<PlatformPlanSummary>> ListAsync(
        string actorUserId, PlanAudience audience, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        // An unmanaged audience returns an empty list here, while the mutating methods raise
        // NotManaged through RequireManaged for the same audience.
        if (!PlanLimitSchema.IsManaged(audience))
            return Array.Empty<PlatformPlanSummary>();

        var plans = await _plans.ListAsync(audience, ct);
        var result = new List<PlatformPlanSummary>();
        // Each summary carries the total of the per-version subscriber counts. For example, {v1:
        // 3, v2: 5} gives 8, shown next to the number of versions and the number of eligible
        // tenants.
        foreach (var plan in plans)
        {
            var subscribers = await SubscribersAsync(plan, ct);
            result.Add(new PlatformPlanSummary(
                plan.Plan, plan.Current, plan.Draft, plan.Versions.Count,
                subscribers.Values.Sum(), plan.EligibleTenantIds.Count));
        }
        return result;
    }

    public virtual async Task<PlatformPlanDetail> GetAsync(
        string actorUserId, Guid planId, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        // A missing plan becomes a NotFound PlatformPlanException. The audience is not checked
        // here, so plans of unmanaged audiences can still be read.
        var plan = await _plans.GetAsync(planId, ct) ?? throw NotFound();
        var subscribers = await SubscribersAsync(plan, ct);
        return new PlatformPlanDetail(plan, subscribers,
            PlanLimitSchema.For(plan.Plan.Audience));
    }

    public virtual async Task<PlatformPlanDetail> CreateAsync(
        string actorUserId, PlanAudience audience, string code, string name,
        string? description, PlanVisibility visibility, PlatformPlanInput terms,
        CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        RequireManaged(audience);
        // The code is normalized before validation, so the format check, the free-tier test and
        // the uniqueness query all see the same normalized form.
        code = PlanIdentity.NormalizeCode(code);
        // Problems are collected instead of thrown one by one, so a single Invalid exception
        // reports every rule that fails.
        var problems = new List<string>();
        if (!PlanIdentity.IsValidCode(code))
            problems.Add("O código tem de ter 2 a 64 caracteres: minúsculas, números, hífen ou sublinhado.");
        problems.AddRange(ValidateText(name, description));
        // A null plan id means a Stripe price id already used by any plan is rejected, because
        // ValidateTermsAsync then passes Guid.Empty as the plan to exclude.
        problems.AddRange(await ValidateTermsAsync(audience, terms, null, ct));
        if (audience == PlanAudience.EntrepreneurDirect && visibility == PlanVisibility.Restricted)
            problems.Add(DirectRestrictedNotSupported);
        // The accounting free tier (firm-free, in any case) must be public and must carry no price
        // and no Stripe ids.
        if (IsFreeTier(audience, code))
        {
            if (visibility != PlanVisibility.Public) problems.Add(FreePlanCannotLeave);
            if (HasPrice(terms)) problems.Add(FreePlanHasNoPrice);
        }
        // All input checks finish before the unit of work begins, so invalid input opens no
        // transaction.
        if (problems.Count > 0) throw new PlatformPlanException(PlatformPlanErrorCode.Invalid, problems);

        var planId = Guid.NewGuid();
        var at = DateTimeOffset.UtcNow;
        // Written inline instead of through InTransactionAsync, with the same steps: roll back and
        // rethrow on any exception, and invalidate the catalog only after the commit.
        _uow.Begin();
        try
        {
            // Uniqueness needs the database, so it is checked inside the transaction and a
            // duplicate code reports Conflict, not Invalid.
            if (await _plans.CodeExistsAsync(audience, code, ct))
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["Já existe um plano com este código."]);

            // A new plan starts Active with equal created and updated stamps. The name is trimmed,
            // and a blank description is stored as null by Clean.
            var plan = new PlanRecord(planId, audience, code, name.Trim(), Clean(description),
                visibility, PlanStatus.Active, at, at);
            // The first version is a Draft numbered 1, built from the submitted terms by Draft. It
            // is stored together with the plan.
            await _plans.CreatePlanAsync(plan, Draft(planId, 1, terms), actorUserId, ct);
            await _audit.RecordAsync(actorUserId, "platform.plan.created", "plan", planId.ToString(),
                new { audience = PlanCatalogEnums.ToDb(audience), code, visibility = PlanCatalogEnums.ToDb(visibility) }, ct);
            _uow.Commit();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }

        _catalog.Invalidate();
        // Returns the same detail shape as GetAsync, which runs the access check again.
        return await GetAsync(actorUserId, planId, ct);
    }

    public virtual async Task<PlatformPlanDetail> UpdatePlanAsync(
        string actorUserId, Guid planId, string name, string? description,
        PlanVisibility visibility, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        // Name and description are checked before the transaction. The visibility rules need the
        // stored plan and its eligible tenants, so they are checked after the plan is loaded.
        var problems = ValidateText(name, description);
        if (problems.Count > 0) throw new PlatformPlanException(PlatformPlanErrorCode.Invalid, problems);

        await InTransactionAsync(async () =>
        {
            var plan = await RequireManagedPlanAsync(planId, ct);
            if (plan.Plan.Audience == PlanAudience.EntrepreneurDirect
                && visibility == PlanVisibility.Restricted)
                throw new PlatformPlanException(PlatformPlanErrorCode.Invalid,
                    [DirectRestrictedNotSupported]);
            if (IsFreeTier(plan.Plan.Audience, plan.Plan.Code) && visibility != PlanVisibility.Public)
                throw new PlatformPlanException(PlatformPlanErrorCode.Invalid, [FreePlanCannotLeave]);
            // A restricted plan can become public only once it has no eligible tenants. A
            // restricted plan with none can change straight away.
            if (plan.Plan.Visibility == PlanVisibility.Restricted
                && visibility == PlanVisibility.Public
                && plan.EligibleTenantIds.Count > 0)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["Remova primeiro as firmas elegíveis antes de tornar o plano público."]);

            // Only the name, description and visibility change here. Status and terms are changed
            // by SetRetiredAsync and the draft methods.
            await _plans.UpdatePlanAsync(planId, name.Trim(), Clean(description), visibility, ct);
            await _audit.RecordAsync(actorUserId, "platform.plan.updated", "plan", planId.ToString(),
                new { visibility = PlanCatalogEnums.ToDb(visibility) }, ct);
        }, ct);

        return await GetAsync(actorUserId, planId, ct);
    }

    public virtual async Task<PlatformPlanDetail> SetRetiredAsync(
        string actorUserId, Guid planId, bool retired, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        await InTransactionAsync(async () =>
        {
            var plan = await RequireManagedPlanAsync(planId, ct);
            // Retiring is refused for the entrepreneur plan coded free and for the accounting
            // firm-free tier, both compared ignoring case. Reactivation (retired false) skips both
            // checks.
            if (retired && plan.Plan.Audience == PlanAudience.EntrepreneurDirect
                && string.Equals(plan.Plan.Code, "free", StringComparison.OrdinalIgnoreCase))
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["O plano «free» é o plano de recurso de todos os limites e não pode ser retirado."]);
            if (retired && IsFreeTier(plan.Plan.Audience, plan.Plan.Code))
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict, [FreePlanCannotLeave]);

            // The same call both retires and reactivates, and the audit action name follows the
            // flag.
            await _plans.SetPlanStatusAsync(planId, retired ? PlanStatus.Retired : PlanStatus.Active, ct);
            await _audit.RecordAsync(actorUserId,
                retired ? "platform.plan.retired" : "platform.plan.reactivated", "plan",
                planId.ToString(), null, ct);
        }, ct);
        return await GetAsync(actorUserId, planId, ct);
    }

    public virtual async Task<PlatformPlanDetail> CreateDraftAsync(
        string actorUserId, Guid planId, Guid? baseVersionId, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        await InTransactionAsync(async () =>
        {
            var plan = await RequireManagedPlanAsync(planId, ct);
            // Without baseVersionId the copy starts from the current version or, when there is
            // none, the last entry in Versions. An id that is not one of this plan's versions
            // gives NotFound.
            var basis = baseVersionId is { } id
                ? plan.Versions.FirstOrDefault(v => v.Id == id)
                : plan.Current ?? plan.Versions.LastOrDefault();
            if (basis is null) throw NotFound();

            // The copy gets a fresh id and loses its notes. A null result from TryCreateDraftAsync
            // means the plan already has a draft and becomes Conflict. The audit records the new
            // version number and the version it was copied from.
            var draft = await _plans.TryCreateDraftAsync(
                planId, basis with { Id = Guid.NewGuid(), Notes = null }, actorUserId, ct)
                ?? throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["O plano já tem um rascunho em edição."]);
            await _audit.RecordAsync(actorUserId, "platform.plan.draft_created", "plan",
                planId.ToString(), new { version = draft.Version, copiedFrom = basis.Version }, ct);
        }, ct);
        return await GetAsync(actorUserId, planId, ct);
    }

    public virtual async Task<PlatformPlanDetail> SaveDraftAsync(
        string actorUserId, Guid versionId, PlatformPlanInput terms, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        // The caller passes only a version id, so planId is filled in inside the transaction from
        // that version and then used by the final GetAsync.
        var planId = Guid.Empty;
        await InTransactionAsync(async () =>
        {
            var version = await _plans.GetVersionAsync(versionId, ct) ?? throw NotFound();
            planId = version.PlanId;
            var plan = await RequireManagedPlanAsync(version.PlanId, ct);
            // Published versions cannot be changed. New terms need a new draft from
            // CreateDraftAsync.
            if (version.Status != PlanVersionStatus.Draft)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["Só um rascunho pode ser editado: uma versão publicada nunca muda. Crie um novo rascunho."]);

            // Passing this plan's id lets a Stripe price id the plan already uses pass again,
            // while an id used by any other plan is rejected.
            var problems = await ValidateTermsAsync(plan.Plan.Audience, terms, plan.Plan.Id, ct);
            if (IsFreeTier(plan.Plan.Audience, plan.Plan.Code) && HasPrice(terms))
                problems.Add(FreePlanHasNoPrice);
            if (problems.Count > 0) throw new PlatformPlanException(PlatformPlanErrorCode.Invalid, problems);

            // Terms are normalized the same way as in Draft: the currency defaults to EUR and is
            // upper-cased, and blank ids and notes become null. A false result from the repository
            // is reported as Conflict.
            if (!await _plans.TryUpdateDraftAsync(versionId, terms.PriceAmount, NormalizeCurrency(terms.Currency),
                    Clean(terms.StripePriceId), Clean(terms.StripePriceIdAnnual), terms.Limits,
                    Clean(terms.Notes), ct))
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["O rascunho já não está em edição."]);
            await _audit.RecordAsync(actorUserId, "platform.plan.draft_saved", "plan",
                plan.Plan.Id.ToString(), new { version = version.Version }, ct);
        }, ct);
        return await GetAsync(actorUserId, planId, ct);
    }

    public virtual async Task<PlatformPlanDetail> DiscardDraftAsync(
        string actorUserId, Guid versionId, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        var planId = Guid.Empty;
        await InTransactionAsync(async () =>
        {
            var version = await _plans.GetVersionAsync(versionId, ct) ?? throw NotFound();
            planId = version.PlanId;
            var plan = await RequireManagedPlanAsync(version.PlanId, ct);
            // A plan with a single version cannot lose it, whether or not it is a draft. With more
            // versions, TryDeleteDraftAsync returning false for a non-draft becomes Conflict.
            if (plan.Versions.Count == 1)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["A primeira versão não pode ser descartada: publique-a ou retire o plano."]);
            if (!await _plans.TryDeleteDraftAsync(versionId, ct))
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["Só um rascunho pode ser descartado."]);
            await _audit.RecordAsync(actorUserId, "platform.plan.draft_discarded", "plan",
                plan.Plan.Id.ToString(), new { version = version.Version }, ct);
        }, ct);
        return await GetAsync(actorUserId, planId, ct);
    }

    public virtual async Task<PlatformPlanPublishResult> PublishAsync(
        string actorUserId, Guid versionId, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        PlanVersionRecord? published = null;
        var kept = 0;
        var affected = 0;
        await InTransactionAsync(async () =>
        {
            // Publishing looks up the plan from the version, because the caller passes only the
            // version id.
            var version = await _plans.GetVersionAsync(versionId, ct) ?? throw NotFound();
            var plan = await RequireManagedPlanAsync(version.PlanId, ct);
            if (version.Status != PlanVersionStatus.Draft)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["Só um rascunho pode ser publicado."]);
            // Limits are checked again against the audience schema, this time from the stored
            // draft instead of from the input.
            var faults = PlanLimitSchema.Validate(plan.Plan.Audience, version.Limits).ToList();
            if (faults.Count > 0) throw new PlatformPlanException(PlatformPlanErrorCode.Invalid, faults);

            // Only subscribers of the current version count, and there are none when the plan has
            // no current version. Example: a paid accounting plan with 7 on its current version
            // gives kept 7 and affected 0. The firm-free tier, or any other audience with 7, gives
            // kept 0 and affected 7.
            var subscribers = plan.Current is null
                ? 0
                : (await SubscribersAsync(plan, ct)).GetValueOrDefault(plan.Current.Id);
            // Só os planos pagos de contabilidade mantêm os clientes na versão anterior; os
            // restantes aplicam a versão publicada a todos os clientes.
            if (plan.Plan.Audience == PlanAudience.AccountingFirm
                && !IsFreeTier(plan.Plan.Audience, plan.Plan.Code))
                kept = subscribers;
            else affected = subscribers;

            // A false result from TryPublishAsync means the draft could no longer be published,
            // and this is reported as Conflict.
            if (!await _plans.TryPublishAsync(versionId, actorUserId, ct))
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["O rascunho já não pode ser publicado."]);
            // The version is read again after publishing, so the result reflects what was stored,
            // including IsPurchasable.
            published = await _plans.GetVersionAsync(versionId, ct);

            await _audit.RecordAsync(actorUserId, "platform.plan.published", "plan",
                plan.Plan.Id.ToString(),
                new { version = version.Version, previous = plan.Current?.Version, kept, affected }, ct);
        }, ct);
        // At most one of kept and affected is non-zero, because the branch above sets only one of
        // them.
        return new PlatformPlanPublishResult(published!, published!.IsPurchasable, kept, affected);
    }

    public virtual async Task<int> MigrateSubscribersAsync(
        string actorUserId, Guid fromVersionId, Guid toVersionId, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        var moved = 0;
        await InTransactionAsync(async () =>
        {
            // Both versions are loaded before the plan is locked. The plan checked is the one that
            // owns the source version.
            var from = await _plans.GetVersionAsync(fromVersionId, ct) ?? throw NotFound();
            var to = await _plans.GetVersionAsync(toVersionId, ct) ?? throw NotFound();
            var plan = await RequireManagedPlanAsync(from.PlanId, ct);
            // The free tier has no pins to move, because its count comes from all firms without a
            // subscription.
            if (IsFreeTier(plan.Plan.Audience, plan.Plan.Code))
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["O plano gratuito aplica-se de imediato a todas as firmas sem subscrição; não há migração."]);
            // Num plano de empreendedor não há versões antigas a migrar: a versão publicada aplica-se
            // de imediato a todos os clientes. Mudar os termos é criar um plano novo e retirar este.
            if (plan.Plan.Audience == PlanAudience.EntrepreneurDirect)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["Num plano de empreendedor a versão publicada aplica-se a todos os clientes do plano; não há migração. Para novos clientes com outros termos, crie um plano novo e retire este."]);
            // A target from another plan, or the same version as source and target, is Invalid.
            if (to.PlanId != from.PlanId || from.Id == to.Id)
                throw new PlatformPlanException(PlatformPlanErrorCode.Invalid,
                    ["As versões têm de ser diferentes e do mesmo plano."]);
            // Only a published target is accepted. Prices are then compared by amount and both
            // Stripe ids, using ordinal string equality, so two null ids count as equal.
            if (to.Status == PlanVersionStatus.Draft)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["Publique a versão de destino antes de migrar clientes para ela."]);
            // Migrar clientes entre versões de preços diferentes mudaria o plano sem mudar o que
            // a Stripe cobra.
            if (from.PriceAmount != to.PriceAmount || from.StripePriceId != to.StripePriceId
                || from.StripePriceIdAnnual != to.StripePriceIdAnnual)
                throw new PlatformPlanException(PlatformPlanErrorCode.Invalid,
                    ["Não é possível migrar entre versões com preços diferentes: o valor cobrado pela Stripe não muda. O cliente muda de plano pelo checkout."]);

            // Reached only when amount, monthly id and annual id all match. MigratePinsAsync
            // returns the number of moved pins, which is audited and returned.
            moved = await _plans.MigratePinsAsync(fromVersionId, toVersionId, actorUserId, ct);
            await _audit.RecordAsync(actorUserId, "platform.plan.subscribers_migrated", "plan",
                plan.Plan.Id.ToString(), new { from = from.Version, to = to.Version, moved }, ct);
        }, ct);
        return moved;
    }

    public virtual async Task<PlatformPlanDetail> AddEligibleTenantAsync(
        string actorUserId, Guid planId, string tenantId, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        // A blank tenant id is rejected before any transaction opens. The trimmed id is used for
        // the lookup, the insert and the audit.
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new PlatformPlanException(PlatformPlanErrorCode.Invalid, ["Indique a firma."]);
        tenantId = tenantId.Trim();

        await InTransactionAsync(async () =>
        {
            var plan = await RequireManagedPlanAsync(planId, ct);
            if (plan.Plan.Audience == PlanAudience.EntrepreneurDirect)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    [DirectRestrictedNotSupported]);
            // Eligibility applies only to restricted plans. On a public plan it is reported as
            // Conflict.
            if (plan.Plan.Visibility != PlanVisibility.Restricted)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["Só um plano restrito tem firmas elegíveis."]);
            // The tenant must exist as a firm in the firm repository, or the request is Invalid.
            if (await _firms.GetAsync(tenantId, ct) is null)
                throw new PlatformPlanException(PlatformPlanErrorCode.Invalid, ["A firma não existe."]);

            await _plans.AddEligibilityAsync(planId, tenantId, actorUserId, ct);
            await _audit.RecordAsync(actorUserId, "platform.plan.eligibility_added", "plan",
                planId.ToString(), new { tenantId }, ct);
        }, ct);
        return await GetAsync(actorUserId, planId, ct);
    }

    public virtual async Task<PlatformPlanDetail> RemoveEligibleTenantAsync(
        string actorUserId, Guid planId, string tenantId, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        await InTransactionAsync(async () =>
        {
            var plan = await RequireManagedPlanAsync(planId, ct);
            // Unlike adding, removal checks neither visibility nor audience. The trimmed id goes
            // to both the removal and the audit entry.
            await _plans.RemoveEligibilityAsync(planId, tenantId.Trim(), ct);
            await _audit.RecordAsync(actorUserId, "platform.plan.eligibility_removed", "plan",
                planId.ToString(), new { tenantId = tenantId.Trim() }, ct);
        }, ct);
        return await GetAsync(actorUserId, planId, ct);
    }

    /// <summary>
    /// Procura o cliente a atribuir pelo nome ou NIF, para o administrador escolher pelo nome e
    /// nunca ter de copiar um id opaco da base de dados.
    /// </summary>
    public virtual async Task<IReadOnlyList<PlanTenantCandidate>> SearchTenantsAsync(
        string actorUserId, PlanAudience audience, string term, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        // The two-character minimum is measured after trimming: " a " has length 1 and is
        // rejected. The untrimmed term is passed on, with at most 10 results.
        if (string.IsNullOrWhiteSpace(term) || term.Trim().Length < 2)
            throw new PlatformPlanException(PlatformPlanErrorCode.Invalid,
                ["Escreva pelo menos 2 caracteres do nome ou do NIF."]);
        return await _assignments.SearchTenantsAsync(audience, term, 10, ct);
    }

    public virtual async Task<IReadOnlyList<PlanAssignmentView>> ListAssignmentsAsync(
        string actorUserId, Guid planId, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        // This only checks that the plan exists. Unlike the mutations, it does not check whether
        // the audience is managed.
        if (await _plans.GetAsync(planId, ct) is null) throw NotFound();
        return await _assignments.ListByPlanAsync(planId, ct);
    }

    /// <summary>
    /// Atribui um plano a um cliente.
    ///
    /// <para>Para um plano de empreendedor, além da atribuição regista o plano no controlo de
    /// faturação da firma.</para>
    /// </summary>
    public virtual async Task<IReadOnlyList<PlanAssignmentView>> AssignAsync(
        string actorUserId, Guid planId, string tenantId, string reason, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        // A null reason becomes empty and is rejected. A reason longer than 500 characters after
        // trimming is also rejected.
        reason = (reason ?? string.Empty).Trim();
        if (reason.Length == 0 || reason.Length > MaxReasonLength)
            throw new PlatformPlanException(PlatformPlanErrorCode.Invalid,
                [$"O motivo é obrigatório (até {MaxReasonLength} caracteres)."]);
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new PlatformPlanException(PlatformPlanErrorCode.Invalid, ["Indique o cliente."]);
        tenantId = tenantId.Trim();

        var result = Array.Empty<PlanAssignmentView>() as IReadOnlyList<PlanAssignmentView>;
        await InTransactionAsync(async () =>
        {
            var plan = await RequireManagedPlanAsync(planId, ct);
            // The checks run in this order: retired plan, no current version, then free tier. The
            // first one that fails decides which message the caller gets.
            if (plan.Plan.Status != PlanStatus.Active)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["O plano está retirado: reative-o antes de o atribuir."]);
            if (plan.Current is null)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["O plano ainda não tem uma versão publicada."]);
            if (IsFreeTier(plan.Plan.Audience, plan.Plan.Code))
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict,
                    ["O plano gratuito já é o que toda a firma sem plano tem: para voltar a ele, revogue a atribuição."]);

            // The candidate is looked up for the plan's audience. A non-null Blocker carries its
            // own message, which is reported as Conflict.
            var candidate = await _assignments.GetCandidateAsync(plan.Plan.Audience, tenantId, ct);
            if (candidate is null)
                throw new PlatformPlanException(PlatformPlanErrorCode.Invalid,
                    [plan.Plan.Audience == PlanAudience.AccountingFirm
                        ? "A contabilidade não existe."
                        : "O cliente não existe ou é uma contabilidade."]);
            if (candidate.Blocker is { } message)
                throw new PlatformPlanException(PlatformPlanErrorCode.Conflict, [message]);

            // The earlier assignment is read before the upsert replaces it, so the audit can
            // record previousPlanId. Assignments are looked up by tenant id alone. For
            // entrepreneur plans the billing plan key then becomes the upper-cased code, for
            // example pro becomes PRO.
            var previous = await _assignments.GetAsync(tenantId, ct);
            await _assignments.UpsertAsync(new PlanManualAssignment(
                tenantId, plan.Plan.Audience, planId, reason, actorUserId, DateTimeOffset.UtcNow), ct);

            // A escrita da faturação e a auditoria são os dois efeitos desta alteração de estado:
            // nunca um sem o outro.
            if (plan.Plan.Audience == PlanAudience.EntrepreneurDirect)
                await _billing.UpsertPlanAsync(tenantId, plan.Plan.Code.ToUpperInvariant(), ct);

            await _audit.RecordAsync(actorUserId, "platform.plan.assigned", "tenant", tenantId,
                new
                {
                    planId,
                    plan = plan.Plan.Code,
                    audience = PlanCatalogEnums.ToDb(plan.Plan.Audience),
                    previousPlanId = previous?.PlanId,
                    reason
                }, ct);
            // The list is read inside the transaction, so it includes the assignment just written.
            result = await _assignments.ListByPlanAsync(planId, ct);
        }, ct);
        return result;
    }

    /// <summary>
    /// Revoga uma atribuição manual.
    ///
    /// <para>Para um plano de empreendedor, a faturação só desce para FREE se a firma não tiver
    /// uma subscrição ativa na Stripe e a faturação ainda estiver neste plano.</para>
    /// </summary>
    public virtual async Task<IReadOnlyList<PlanAssignmentView>> RevokeAssignmentAsync(
        string actorUserId, Guid planId, string tenantId, string reason, CancellationToken ct)
    {
        await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
        reason = (reason ?? string.Empty).Trim();
        if (reason.Length == 0 || reason.Length > MaxReasonLength)
            throw new PlatformPlanException(PlatformPlanErrorCode.Invalid,
                [$"O motivo é obrigatório (até {MaxReasonLength} caracteres)."]);
        // A null tenant id becomes empty, and the lookup below then normally ends in NotFound.
        tenantId = (tenantId ?? string.Empty).Trim();

        var result = Array.Empty<PlanAssignmentView>() as IReadOnlyList<PlanAssignmentView>;
        await InTransactionAsync(async () =>
        {
            var plan = await RequireManagedPlanAsync(planId, ct);
            var assignment = await _assignments.GetAsync(tenantId, ct);
            // An assignment to a different plan counts as not found, so revoking under the wrong
            // plan id leaves it in place.
            if (assignment is null || assignment.PlanId != planId) throw NotFound();

            await _assignments.DeleteAsync(tenantId, ct);

            // Para um plano de empreendedor, a faturação só desce para FREE se ninguém ficou
            // a pagar.
            if (plan.Plan.Audience == PlanAudience.EntrepreneurDirect)
            {
                var billing = await _billing.GetBillingAsync(tenantId, ct);
                var subscription = await _billing.GetSubscriptionStateAsync(tenantId, ct);
                // A tenant counts as paying only with a Stripe subscription id and a status that
                // AccountingSubscriptionStatuses.IsLive accepts.
                var hasPaid = subscription?.StripeSubscriptionId is not null
                              && AccountingSubscriptionStatuses.IsLive(subscription.Status);
                // The comparison ignores case to match the upper-cased key written by AssignAsync.
                // Example: billing key PRO, plan code pro and no live subscription give FREE. A
                // billing key already on another plan is left alone.
                if (!hasPaid && string.Equals(billing?.PlanKey, plan.Plan.Code,
                        StringComparison.OrdinalIgnoreCase))
                    await _billing.UpsertPlanAsync(tenantId, "FREE", ct);
            }

            await _audit.RecordAsync(actorUserId, "platform.plan.assignment_revoked", "tenant",
                tenantId, new { planId, plan = plan.Plan.Code, reason }, ct);
            result = await _assignments.ListByPlanAsync(planId, ct);
        }, ct);
        return result;
    }

    /// <summary>
    /// Runs the work between Begin and Commit. Any exception rolls back and is rethrown, and the
    /// catalog is invalidated only after a successful commit.
    /// </summary>
    private async Task InTransactionAsync(Func<Task> work, CancellationToken ct)
    {
        _uow.Begin();
        try
        {
            await work();
            _uow.Commit();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
        _catalog.Invalidate();
    }

    private async Task<PlanWithVersions> RequireManagedPlanAsync(Guid planId, CancellationToken ct)
    {
        // The plan is locked before it is read, and a false result from the lock is treated as not
        // found. Every caller runs inside InTransactionAsync.
        if (!await _plans.LockPlanAsync(planId, ct)) throw NotFound();
        var plan = await _plans.GetAsync(planId, ct) ?? throw NotFound();
        RequireManaged(plan.Plan.Audience);
        return plan;
    }

    /// <summary>
    /// Raises NotManaged with a fixed message for any audience that PlanLimitSchema does not
    /// manage.
    /// </summary>
    private static void RequireManaged(PlanAudience audience)
    {
        if (!PlanLimitSchema.IsManaged(audience))
            throw new PlatformPlanException(PlatformPlanErrorCode.NotManaged,
                ["Os planos de empreendedor (Direct) ainda são geridos por configuração e passam para a base de dados numa fase seguinte."]);
    }

    /// <summary>
    /// Maps version id to subscriber count. Entrepreneur plans and the firm-free tier put one total
    /// on the current version, and an empty map when there is no current version. Other plans count
    /// pins per version.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, int>> SubscribersAsync(
        PlanWithVersions plan, CancellationToken ct)
    {
        if (plan.Plan.Audience == PlanAudience.EntrepreneurDirect)
        {
            // Um plano de empreendedor aplica a versão publicada a todos os clientes que o têm:
            // todos contam nessa versão.
            return plan.Current is null
                ? new Dictionary<Guid, int>()
                : new Dictionary<Guid, int>
                {
                    [plan.Current.Id] = await _plans.CountDirectSubscribersAsync(plan.Plan.Code, ct)
                };
        }

        // O plano gratuito não tem fixações: aplica-se por omissão a todas as firmas sem
        // subscrição.
        if (IsFreeTier(plan.Plan.Audience, plan.Plan.Code))
            return plan.Current is null
                ? new Dictionary<Guid, int>()
                : new Dictionary<Guid, int>
                {
                    [plan.Current.Id] = await _plans.CountFreeFirmsAsync(ct)
                };

        // Copied into a new dictionary so that the current version's entry can be changed without
        // touching the repository's result.
        var pinned = new Dictionary<Guid, int>(await _plans.CountPinsAsync(plan.Plan.Id, ct));
        if (plan.Current is not null)
        {
            // A versão atual conta também os clientes sem fixação e, nas contabilidades, os
            // atribuídos à mão.
            var unpinned = await _plans.CountUnpinnedSubscribersAsync(plan.Plan.Id, ct);
            var createdElsewhere = plan.Plan.Audience == PlanAudience.AccountingFirm
                ? await _assignments.CountByPlanAsync(plan.Plan.Id, ct)
                : 0;
            // Example: pins {v1: 2, v3: 4}, current v3, 5 unpinned subscribers and 1 manual
            // assignment give v3 = 4 + 5 + 1 = 10, while v1 stays 2.
            pinned[plan.Current.Id] =
                pinned.GetValueOrDefault(plan.Current.Id) + unpinned + createdElsewhere;
        }
        return pinned;
    }

    /// <summary>
    /// Builds a Draft version numbered by the caller, stamped with the current time, with its last
    /// two fields null. Currency and text fields are normalized as in SaveDraftAsync.
    /// </summary>
    private static PlanVersionRecord Draft(Guid planId, int version, PlatformPlanInput t) => new(
        Guid.NewGuid(), planId, version, PlanVersionStatus.Draft,
        t.PriceAmount, NormalizeCurrency(t.Currency), Clean(t.StripePriceId),
        Clean(t.StripePriceIdAnnual), t.Limits, Clean(t.Notes), DateTimeOffset.UtcNow, null, null);

    /// <summary>
    /// A null amount counts as 0. So amount 0 with blank Stripe ids has no price, while any
    /// non-zero amount or any non-blank id has one.
    /// </summary>
    private static bool HasPrice(PlatformPlanInput t) =>
        t.PriceAmount.GetValueOrDefault() != 0 || !string.IsNullOrWhiteSpace(t.StripePriceId)
                                               || !string.IsNullOrWhiteSpace(t.StripePriceIdAnnual);

    /// <summary>
    /// Only the accounting firm-free code, in any case, is the free tier. The entrepreneur plan
    /// coded free is not.
    /// </summary>
    private static bool IsFreeTier(PlanAudience audience, string? code) =>
        audience == PlanAudience.AccountingFirm
        && string.Equals(code, "firm-free", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or blank becomes EUR, and anything else is trimmed and upper-cased: " usd " gives USD.
    /// </summary>
    private static string NormalizeCurrency(string? currency) =>
        string.IsNullOrWhiteSpace(currency) ? "EUR" : currency.Trim().ToUpperInvariant();

    /// <summary>
    /// Blank or null becomes null, and anything else is trimmed. This is how optional text is
    /// stored throughout.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static PlatformPlanException NotFound() =>
        new(PlatformPlanErrorCode.NotFound, ["Plano não encontrado."]);

    /// <summary>
    /// A null description is accepted. A blank name, or a name over 80 characters after trimming,
    /// is reported.
    /// </summary>
    private static List<string> ValidateText(string name, string? description)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > MaxNameLength)
            problems.Add($"O nome é obrigatório (até {MaxNameLength} caracteres).");
        if (description is not null && description.Trim().Length > MaxDescriptionLength)
            problems.Add($"A descrição excede {MaxDescriptionLength} caracteres.");
        return problems;
    }

    private async Task<List<string>> ValidateTermsAsync(
        PlanAudience audience, PlatformPlanInput t, Guid? planId, CancellationToken ct)
    {
        var problems = PlanLimitSchema.Validate(audience, t.Limits).ToList();
        // A null price passes this range check. Bounds are inclusive: 0 and 100000 pass, while -1
        // and 100000.01 fail.
        if (t.PriceAmount is { } price && (price < 0 || price > MaxPrice))
            problems.Add("O preço tem de estar entre 0 e 100000.");
        // Entrepreneur plans need a whole price: 9 and 9.00 pass because Truncate keeps the value,
        // while 9.5 or no price fails.
        if (audience == PlanAudience.EntrepreneurDirect
            && (t.PriceAmount is not { } whole || whole != decimal.Truncate(whole)))
            problems.Add("O preço de um plano de empreendedor é obrigatório e em euros inteiros (0 para o plano gratuito).");
        // Length is checked after normalization, so a blank currency becomes EUR and passes, while
        // "EURO" fails. Letters are not checked.
        if (NormalizeCurrency(t.Currency).Length != 3)
            problems.Add("A moeda tem de ter 3 letras (ex.: EUR).");
        if (t.Notes is not null && t.Notes.Trim().Length > MaxNotesLength)
            problems.Add($"As notas excedem {MaxNotesLength} caracteres.");

        foreach (var (label, priceId) in new[]
                 {
                     ("mensal", Clean(t.StripePriceId)),
                     ("anual", Clean(t.StripePriceIdAnnual))
                 })
        {
            if (priceId is null) continue;
            // Format is checked first. The uniqueness query runs only for ids that start
            // correctly, so a badly formed id reports one problem, not two.
            if (!PlanIdentity.IsValidStripePriceId(priceId))
                problems.Add("O price id " + label + " da Stripe tem de começar por \"price_\".");
            else if (await _plans.StripePriceUsedByOtherPlanAsync(priceId, planId ?? Guid.Empty, ct))
                problems.Add("O price id " + label + " já pertence a outro plano.");
        }
        return problems;
    }
}
