/*
 * Enforces a tenant's monthly invoice quota and daily bank statement import quota from plan
 * policy. Ingested and reprocessed invoices share one monthly budget keyed by the UTC "yyyy-MM"
 * month. When a request would reach the hard limit, optional processing credits can cover the
 * overage. The Check methods only look at the credit balance. The Register and TryRegister methods
 * consume credits before they increment usage. Overloads without a userId pass null through.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

public sealed class TenantQuotaService
{
    private readonly TenantPlanResolver _planResolver;
    private readonly ITenantUsageRepository _usageRepo;
    private readonly IBankStatementUploadRepository _bankStatementUploads;
    private readonly IPlanPolicyProvider _planPolicies;
    private readonly ProcessingCreditsService? _processingCredits;

    public TenantQuotaService(
        TenantPlanResolver planResolver,
        ITenantUsageRepository usageRepo,
        IBankStatementUploadRepository bankStatementUploads,
        IPlanPolicyProvider? planPolicies = null,
        ProcessingCreditsService? processingCredits = null)
    {
        _planResolver = planResolver;
        _usageRepo = usageRepo;
        _bankStatementUploads = bankStatementUploads;
        _planPolicies = planPolicies ?? new PlanPolicyProvider();
        _processingCredits = processingCredits;
    }


    public async Task<QuotaEvaluationResult> CheckInvoiceIngestionAsync(string tenantId, int batchSize, CancellationToken ct)
        => await CheckInvoiceIngestionAsync(tenantId, null, batchSize, ct);

    public async Task<QuotaEvaluationResult> CheckInvoiceIngestionAsync(string tenantId, string? userId, int invoiceCount, CancellationToken ct)
    {
        var plan = await _planResolver.GetPlanAsync(tenantId, ct);
        var limits = GetInvoiceLimits(plan);
        // The month key comes from UTC time. A call made across a month boundary may check one
        // month and register usage in the next.
        var ym = DateTime.UtcNow.ToString("yyyy-MM");
        var (ingestion, reprocess) = await _usageRepo.GetAsync(tenantId, ym, ct);
        // Reprocessed invoices count against the same limit as ingested ones.
        var current = ingestion + reprocess;
        var next = current + invoiceCount;
        var baseResult = Evaluate(limits, current, next);
        // Credits are considered only when the base evaluation hits the hard limit and a credit
        // service is present.
        if (baseResult.Status != QuotaEvaluationStatus.HardLimitExceeded || _processingCredits is null)
            return baseResult;

        var creditsNeeded = ComputeCreditsNeeded(current, next, limits.hardLimit);
        if (creditsNeeded <= 0)
            return baseResult;

        var balance = await _processingCredits.GetAvailableBalanceAsync(tenantId, userId, ct);
        // The balance is only checked, not consumed. A later Register call must still succeed in
        // consuming the credits.
        if (balance.IngestionAvailable < creditsNeeded)
            return baseResult;

        // The limits and usage of the failed base evaluation are kept, and only the status and
        // reason change to mark that credits will cover it.
        return new QuotaEvaluationResult(
            QuotaEvaluationStatus.Allowed,
            baseResult.SoftLimit,
            baseResult.HardLimit,
            baseResult.CurrentUsage,
            "processing_credit");
    }

    public Task RegisterInvoiceIngestionAsync(string tenantId, int count, CancellationToken ct)
        => RegisterInvoiceIngestionAsync(tenantId, null, count, ct);

    public async Task RegisterInvoiceIngestionAsync(string tenantId, string? userId, int count, CancellationToken ct)
    {
        var yearMonth = DateTime.UtcNow.ToString("yyyy-MM");
        // Credits are consumed before the increment so that the usage read inside reflects the
        // count before this batch. If consumption fails, an exception is thrown and usage is not
        // incremented.
        await ConsumeOverageCreditsIfNeededAsync(tenantId, userId, yearMonth, count, ProcessingCreditKind.ingestion, ct);
        await _usageRepo.IncrementIngestionAsync(tenantId, yearMonth, count, ct);
    }

    public async Task<bool> TryRegisterInvoiceIngestionAtomicAsync(string tenantId, string? userId, int count, CancellationToken ct)
    {
        var yearMonth = DateTime.UtcNow.ToString("yyyy-MM");
        var plan = await _planResolver.GetPlanAsync(tenantId, ct);
        var limits = GetInvoiceLimits(plan);
        // The repository is first asked to increment the count while it stays within the plan hard
        // limit. Credits are used only when that is refused.
        var allowedInBase = await _usageRepo.TryIncrementIngestionWithinLimitAsync(tenantId, yearMonth, count, limits.hardLimit, ct);
        if (allowedInBase)
            return true;

        if (_processingCredits is null)
            return false;

        // Usage is read again to work out how far this batch would run past the hard limit.
        var (ingestion, reprocess) = await _usageRepo.GetAsync(tenantId, yearMonth, ct);
        var current = ingestion + reprocess;
        var next = current + count;
        var creditsNeeded = ComputeCreditsNeeded(current, next, limits.hardLimit);
        if (creditsNeeded <= 0)
            return false;

        var consume = await _processingCredits.TryConsumeAsync(
            tenantId,
            userId,
            ProcessingCreditKind.ingestion,
            creditsNeeded,
            "monthly_quota_overage",
            yearMonth,
            ct);
        if (!consume.Success)
            return false;

        // The increment happens only after credits were consumed successfully. This is a separate
        // call, not part of the conditional increment above.
        await _usageRepo.IncrementIngestionAsync(tenantId, yearMonth, count, ct);
        return true;
    }

    public Task<QuotaEvaluationResult> CheckExtraInvoiceFromReprocessAsync(string tenantId, int count, CancellationToken ct)
        => CheckExtraInvoiceFromReprocessAsync(tenantId, null, count, ct);

    public async Task<QuotaEvaluationResult> CheckExtraInvoiceFromReprocessAsync(string tenantId, string? userId, int count, CancellationToken ct)
    {
        var plan = await _planResolver.GetPlanAsync(tenantId, ct);
        var limits = GetInvoiceLimits(plan);
        var ym = DateTime.UtcNow.ToString("yyyy-MM");
        var (ingestion, reprocess) = await _usageRepo.GetAsync(tenantId, ym, ct);
        var current = ingestion + reprocess;
        var next = current + count;
        var baseResult = Evaluate(limits, current, next);
        if (baseResult.Status != QuotaEvaluationStatus.HardLimitExceeded || _processingCredits is null)
            return baseResult;

        var creditsRequired = ComputeCreditsNeeded(current, next, limits.hardLimit);
        if (creditsRequired <= 0)
            return baseResult;

        var balance = await _processingCredits.GetAvailableBalanceAsync(tenantId, userId, ct);
        if (balance.IngestionAvailable < creditsRequired)
            return baseResult;

        return new QuotaEvaluationResult(
            QuotaEvaluationStatus.Allowed,
            baseResult.SoftLimit,
            baseResult.HardLimit,
            baseResult.CurrentUsage,
            "processing_credit");
    }

    public Task RegisterExtraInvoiceFromReprocessAsync(string tenantId, int count, CancellationToken ct)
        => RegisterExtraInvoiceFromReprocessAsync(tenantId, null, count, ct);

    public async Task RegisterExtraInvoiceFromReprocessAsync(string tenantId, string? userId, int count, CancellationToken ct)
    {
        var ym = DateTime.UtcNow.ToString("yyyy-MM");
        await ConsumeOverageCreditsIfNeededAsync(tenantId, userId, ym, count, ProcessingCreditKind.ingestion, ct);
        await _usageRepo.IncrementReprocessAsync(tenantId, ym, count, ct);
    }

    /// <summary>
    /// Counts bank statement imports completed today in UTC against the plan's daily cap. A
    /// superowner requester bypasses the check but still receives the plan limits.
    /// </summary>
    public async Task<BankStatementUploadQuotaResult> CheckBankStatementUploadAsync(string tenantId, string? userId, TenantUserRole? requesterRole, int batchSize, CancellationToken ct)
    {
        var plan = await _planResolver.GetPlanAsync(tenantId, ct);
        // The quota window is the UTC day, and it resets at the next UTC midnight.
        var resetAtUtc = DateTime.UtcNow.Date.AddDays(1);
        var currentUsage = await _bankStatementUploads.CountCompletedTodayAsync(tenantId, DateTime.UtcNow.Date, ct);
        // A negative batch size is treated as zero.
        var requestedUsage = currentUsage + Math.Max(0, batchSize);

        if (requesterRole == TenantUserRole.superowner)
        {
            // On bypass, the policy values are passed through as they stand, without the clamp to
            // zero that GetBankStatementUploadLimits applies.
            return new BankStatementUploadQuotaResult(
                plan,
                _planPolicies.Get(plan).Label,
                QuotaEvaluationStatus.Allowed,
                currentUsage,
                _planPolicies.Get(plan).BankStatementImportsPerDay,
                _planPolicies.Get(plan).BankStatementLinesPerImport,
                Bypassed: true,
                Reason: "superowner_bypass",
                ResetAtUtc: resetAtUtc);
        }

        var limits = GetBankStatementUploadLimits(plan);
        // Daily imports are blocked only when they go strictly above the limit. For example, a
        // limit of 5 with 4 done and a batch of 1 is allowed.
        var evaluation = requestedUsage > limits.dailyLimit
            ? QuotaEvaluationStatus.HardLimitExceeded
            : QuotaEvaluationStatus.Allowed;

        return new BankStatementUploadQuotaResult(
            plan,
            _planPolicies.Get(plan).Label,
            evaluation,
            currentUsage,
            limits.dailyLimit,
            limits.fileLineLimit,
            Bypassed: false,
            Reason: "bank_statement_daily_imports",
            ResetAtUtc: resetAtUtc);
    }

    private (int softLimit, int hardLimit) GetInvoiceLimits(string plan)
    {
        var info = _planPolicies.Get(plan);
        return (info.InvoiceSoft, info.InvoiceHard);
    }

    private (int dailyLimit, int fileLineLimit) GetBankStatementUploadLimits(string plan)
    {
        var info = _planPolicies.Get(plan);
        // Negative policy values are clamped to zero, which blocks any import with a positive
        // batch size.
        return (Math.Max(info.BankStatementImportsPerDay, 0), Math.Max(info.BankStatementLinesPerImport, 0));
    }
    private static QuotaEvaluationResult Evaluate((int soft, int hard) limits, int current, int next)
    {
        // Reaching the hard limit already counts as exceeded. With hard 100, current 90 and a
        // batch of 10, next is 100, so the status is HardLimitExceeded.
        if (next >= limits.hard) return new QuotaEvaluationResult(QuotaEvaluationStatus.HardLimitExceeded, limits.soft, limits.hard, current, "invoice_volume");
        if (next > limits.soft) return new QuotaEvaluationResult(QuotaEvaluationStatus.SoftLimitExceeded, limits.soft, limits.hard, current, "invoice_volume");
        return new QuotaEvaluationResult(QuotaEvaluationStatus.Allowed, limits.soft, limits.hard, current, "invoice_volume");
    }

    private async Task ConsumeOverageCreditsIfNeededAsync(
        string tenantId,
        string? userId,
        string yearMonth,
        int count,
        ProcessingCreditKind kind,
        CancellationToken ct)
    {
        // A zero or negative count never consumes credits, and without a credit service no credit
        // check happens at all.
        if (_processingCredits is null || count <= 0)
            return;

        var plan = await _planResolver.GetPlanAsync(tenantId, ct);
        var limits = GetInvoiceLimits(plan);
        var (ingestion, reprocess) = await _usageRepo.GetAsync(tenantId, yearMonth, ct);
        var current = ingestion + reprocess;
        var next = current + count;
        var creditsNeeded = ComputeCreditsNeeded(current, next, limits.hardLimit);
        if (creditsNeeded <= 0)
            return;

        var consume = await _processingCredits.TryConsumeAsync(
            tenantId,
            userId,
            kind,
            creditsNeeded,
            "monthly_quota_overage",
            yearMonth,
            ct);

        if (!consume.Success)
            throw new InvalidOperationException("Insufficient processing credits to register usage over hard limit.");
    }

    /// <summary>
    /// Counts the units at or above hardLimit - 1 that this batch adds, matching Evaluate's &gt;=
    /// rule. With hard 100, current 95 and next 105, the result is 6 - 0 = 6 credits. With current
    /// 100 and next 103, it is 4 - 1 = 3 credits.
    /// </summary>
    private static int ComputeCreditsNeeded(int current, int next, int hardLimit)
    {
        var alreadyOverCurrent = Math.Max(0, current - hardLimit + 1);
        var alreadyOverNext = Math.Max(0, next - hardLimit + 1);
        return Math.Max(0, alreadyOverNext - alreadyOverCurrent);
    }

}
