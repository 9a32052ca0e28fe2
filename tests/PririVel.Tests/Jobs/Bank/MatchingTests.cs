/*
 * Drives one debit through the bank matching services against two invoices of a firm's client. The
 * suggestion service must propose the invoice whose total and supplier number the movement
 * carries, and the invoice-side evaluation must list the movement. A one-to-one reconciliation is
 * then saved, read back and cleared. Finally the allocation service splits the same movement over
 * both invoices and refuses a split whose sum exceeds it. Each step reads through the services
 * what the previous steps stored, so the order of the calls matters.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Application.Invoices;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>A payment is suggested for the invoice it pays, reconciled, read back, and cleared; allocations never exceed the movement.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class MatchingTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task APaymentIsSuggestedReconciledReadAndCleared()
    {
        var scenario = new Scenario(app);
        var (ownerId, _, tenantId, relationship) = await scenario.NewFirmWithClientAsync();
        var invoiceId = await scenario.NewInvoiceAsync(tenantId, ownerId, relationship, "FT 2026/71", 123m, "2026-07-08", "508000000");
        // A second invoice with a different total and supplier number competes with the first for
        // the suggestion, and later takes the remainder of the split.
        var other = await scenario.NewInvoiceAsync(tenantId, ownerId, relationship, "FT 2026/72", 80m, "2026-07-01", "509000000");
        // The negative amount makes a debit; its 123 equals the first invoice's total, and its
        // description contains that invoice's supplier number.
        var (_, lines) = await scenario.IngestStatementAsync(tenantId, ownerId, null, Scenario.Movement("2026-07-10", "TRF FORNECEDOR 508000000", -123m));
        // The ingestion was given one movement, so the import has exactly one line.
        var movementId = lines[0].Id!.Value;

        var suggestion = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementMatchSuggestionService>().SuggestForMovementAsync(tenantId, ownerId, movementId, Ct));
        Assert.Equal((true, invoiceId), (suggestion.HasEligibleAutoMatch, suggestion.AutoMatchInvoiceFileId));
        var payment = await scenario.WithAsync(sp => sp.GetRequiredService<IInvoicePaymentMatchService>().EvaluateAsync(invoiceId, tenantId, ownerId, null, null, Ct));
        Assert.Contains(payment!.Result.Candidates, c => c.Id == movementId);

        var saved = await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceReconciliationCommandService>().SaveAsync(tenantId, ownerId, invoiceId, movementId, Ct));
        Assert.Equal((true, 123m), (saved.Saved, saved.AllocatedAmount));
        var read = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementReconciliationReadService>().GetByMovementAsync(tenantId, ownerId, movementId, Ct));
        Assert.Equal(invoiceId, Assert.Single(read.Allocations).InvoiceFileId);

        // Clearing leaves the movement with no allocations, as checked below, so the split that
        // follows starts from nothing allocated.
        Assert.True(await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceReconciliationCommandService>().ClearAsync(tenantId, ownerId, invoiceId, Ct)));
        read = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementReconciliationReadService>().GetByMovementAsync(tenantId, ownerId, movementId, Ct));
        Assert.Empty(read.Allocations);

        // One payment split over two invoices; more than the movement is refused.
        var split = new SaveBankMovementAllocationsRequest
        {
            TenantId = tenantId, UserId = ownerId, MovementLineId = movementId,
            Allocations = [new() { InvoiceFileId = invoiceId, AllocatedAmount = 43m }, new() { InvoiceFileId = other, AllocatedAmount = 80m }],
        };
        var allocated = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementAllocationService>().SaveAllocationsAsync(split, Ct));
        // 43 + 80 = 123, exactly the movement's amount, so both allocations are persisted and the
        // total is 123.
        Assert.Equal((true, 123m, 2), (allocated.Persisted, allocated.TotalAllocated, allocated.ActiveAllocations.Count));
        // The same request object is sent again with only the first share changed: 50 + 80 = 130,
        // which is 7 more than the 123 movement.
        split.Allocations[0].AllocatedAmount = 50m;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementAllocationService>().SaveAllocationsAsync(split, Ct)));
        Assert.Contains("exceeds movement amount", refused.Message);
    }
}
