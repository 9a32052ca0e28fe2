/*
 * Charges one ingestion unit against an accounting relationship when a company's documents are
 * sponsored through it. TryChargeAsync resolves the tenant's commercial context and returns
 * NotSponsored unless the mode is AccountingSponsored with both a relationship id and a provider
 * tenant id. Otherwise it asks the processing service to consume one unit and maps the result to
 * Charged or Refused.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Invoices;

public sealed class SponsoredDriveIngestionService
{
    private readonly CompanyExperienceContextResolver _context;
    private readonly AccountingProcessingService _processing;
    private readonly IUnitOfWork _uow;

    public SponsoredDriveIngestionService(CompanyExperienceContextResolver context, AccountingProcessingService processing, IUnitOfWork uow)
    {
        _context = context;
        _processing = processing;
        _uow = uow;
    }

    public async Task<SponsoredDriveChargeOutcome> TryChargeAsync(string tenantId, Guid documentId, CancellationToken ct)
    {
        var experience = await _context.ResolveAsync(tenantId, ct);
        // All three conditions must hold, and a null experience also counts as not sponsored.
        if (experience?.Mode != CompanyCommercialMode.AccountingSponsored || experience.AccountingRelationshipId is null || experience.ProviderTenantId is null)
            return SponsoredDriveChargeOutcome.NotSponsored;

        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction)
            await _uow.BeginAsync(ct);
        try
        {
            // Passes the quantity 1 and the document id as a string.
            var result = await _processing.TryConsumeIngestionAsync(experience.AccountingRelationshipId, experience.ProviderTenantId, 1, documentId.ToString(), ct);
            if (ownsTransaction)
            {
                // A refused charge rolls back the owned transaction instead of committing it; when
                // a caller's transaction is joined, the caller decides what to do with it.
                if (result.Success) await _uow.CommitAsync(ct);
                else await _uow.RollbackAsync(ct);
            }
            return result.Success ? SponsoredDriveChargeOutcome.Charged : SponsoredDriveChargeOutcome.Refused;
        }
        catch
        {
            if (ownsTransaction) await _uow.RollbackAsync(ct);
            throw;
        }
    }
}
