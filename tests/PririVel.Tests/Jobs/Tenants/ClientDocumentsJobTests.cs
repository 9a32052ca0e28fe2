/*
 * Integration tests of what a firm can read about a client through an approved relationship. The
 * first test uploads and processes a generated invoice PDF and imports a matching e-Fatura
 * purchase row. It then checks that search, e-Fatura correlation, history and activity all return
 * that document. The second test checks that a firm with no relationship gets null from search and
 * activity, and that an out-of-range history argument throws.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Tenancy;
using PririVel.Domain.Invoices;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>A client's documents for its firm: search, correlation, history, activity.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class ClientDocumentsJobTests(AppFixture app)
{
    /// <summary>
    /// Helpers for firms, clients, uploads and scoped service calls.
    /// </summary>
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task TheFirmFindsAClientsInvoiceCorrelatesItWithTheEFaturaRowAndReadsTheClientsHistory()
    {
        var (ownerId, firmId, clientId, relationship) = await _scenario.NewFirmWithClientAsync();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var supplierNif = Scenario.NewCompanyNif();
        // The generated invoice carries the supplier NIF, the number "FT 2026/77" and today's
        // date, so the e-Fatura row imported below can match it.
        var upload = await _scenario.UploadAsync(clientId, ownerId, Scenario.InvoicePdf(supplierNif, "FT 2026/77", $"{today:yyyy-MM-dd}"), "fatura.pdf", relationship);
        await _scenario.ProcessPendingAsync(clientId);
        var processed = await _scenario.DocumentAsync(clientId, ownerId, upload.DocumentId!);
        // The processing error message is shown if the document did not reach persisted.
        Assert.True(processed.Status == InvoiceFileStatus.persisted, processed.ErrorMessage);
        // An e-Fatura purchase for the same supplier and date, giving the correlation a
        // counterpart.
        await _scenario.ImportPurchasesAsync(clientId, ownerId, relationship, today, $"{supplierNif} - Fornecedor Lda");

        // Searching by the supplier's NIF must find the single uploaded document.
        var search = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientDocumentSearchService>().SearchAsync(
            firmId, ownerId, clientId, new DocumentEvidenceSelectors(Nif: supplierNif), 5, 20, default));
        Assert.Equal(upload.DocumentId, search!.Items.Single().DocumentId);

        // Correlates the current month. The e-Fatura row is expected to pair with the uploaded
        // document on the right-hand side.
        var correlation = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientCorrelationService>().CorrelateEFaturaWithDocumentsAsync(
            firmId, ownerId, clientId, today.Year, today.Month, new CorrelationLimits(10, 10, 50, 100), default));
        Assert.Equal(upload.DocumentId, correlation!.Correlations.Single().Right.SourceId);

        var history = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientHistoryService>().LoadAsync(
            firmId, ownerId, clientId, 2, 6, AccountingHistorySources.Readiness | AccountingHistorySources.Arrivals | AccountingHistorySources.Requests | AccountingHistorySources.Processing,
            DateTimeOffset.UtcNow, default));
        // Every requested source loaded, so none is reported unavailable.
        Assert.Empty(history!.Unavailable);
        Assert.Equal(2, history.Readiness.Count);
        // Across all arrival entries, exactly the one uploaded document was received.
        Assert.Equal(1, history.Arrivals.Sum(a => a.Received));

        var activity = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientActivityService>().ListAsync(
            firmId, ownerId, clientId, [], null, null, 1, 10, default));
        // Newest first: the e-Fatura import came after the upload. The upload is attributed to the
        // firm owner who made it.
        Assert.Equal([AccountingClientActivityType.EFaturaImported, AccountingClientActivityType.DocumentUploaded], activity!.Items.Select(i => i.Type));
        Assert.Equal(ownerId, activity.Items[1].ActorUserId);
    }

    [Fact]
    public async Task AFirmWithoutTheClientGetsNothing()
    {
        var (_, _, clientId, _) = await _scenario.NewFirmWithClientAsync();
        var (otherOwnerId, otherFirmId) = await _scenario.NewVerifiedFirmAsync();

        // A firm with no relationship to the client gets null rather than an exception.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientDocumentSearchService>().SearchAsync(
            otherFirmId, otherOwnerId, clientId, new DocumentEvidenceSelectors(Text: "fatura"), 5, 20, default)));
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientActivityService>().ListAsync(
            otherFirmId, otherOwnerId, clientId, [], null, null, 1, 10, default)));
        // A 0 in that argument is rejected with ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<AccountingClientHistoryService>().LoadAsync(
            otherFirmId, otherOwnerId, clientId, 0, 6, AccountingHistorySources.Arrivals, DateTimeOffset.UtcNow, default)));
    }
}
