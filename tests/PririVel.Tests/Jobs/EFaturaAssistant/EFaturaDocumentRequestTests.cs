/*
 * Checks how document requests for e-Fatura rows respect open requests and supplier exemptions. A
 * request can be opened once per row, and it moves the row to RequestOpen. An exemption for the
 * row's supplier moves the row to DocumentExempt, and a later request for it returns null.
 * Revoking the exemption returns the row to Pending.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.EFatura;
using PririVel.Domain.EFatura;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.EFaturaAssistant;

[Collection(DatabaseCollection.Name)]
public sealed class EFaturaDocumentRequestTests(AppFixture app)
{
    [Fact]
    public async Task AMissingDocumentIsRequestedOnceUnlessItsSupplierIsExempt()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        await scenario.ImportEFaturaAsync(tenantId, userId, Scenario.EFaturaCsv(
            ("501234567 - Fornecedor Um Lda", "FT A/1 / ABCD1234-1", "2026-01-15", 123.00m, 23.00m),
            ("502345678 - Sem Faturas SA", "FT B/9 / EFGH5678-9", "2026-01-20", 61.50m, 11.50m)));
        // Rows are keyed by the NIF taken from the "NIF - name" issuer cell, so the two rows need
        // different suppliers or ToDictionary would throw.
        var rows = (await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>().ListEFaturaRecordsAsync(
            new EFaturaRecordListFilter { TenantId = tenantId }, CancellationToken.None))).Items.ToDictionary(r => r.IssuerNif!, r => r.Id!.Value);
        var requests = (IServiceProvider sp) => sp.GetRequiredService<EFaturaDocumentRequestService>();
        var query = (IServiceProvider sp) => sp.GetRequiredService<EFaturaQueryService>();
        // The state is read again on every call, so each assertion sees the row as it is after the
        // step before.
        var state = (string nif) => scenario.WithAsync(async sp =>
            (await sp.GetRequiredService<EFaturaRecordDetailService>().GetAsync(tenantId, rows[nif], CancellationToken.None))!.State);

        // A null relationship id means the tenant's own user opens the request, not a firm.
        var request = await scenario.WithAsync(sp => requests(sp).CreateAsync(tenantId, rows["501234567"], null, userId, CancellationToken.None));

        Assert.NotNull(request);
        // A second request for the same open row throws a conflict instead of returning null.
        await Assert.ThrowsAsync<EFaturaDocumentRequestConflictException>(() =>
            scenario.WithAsync(sp => requests(sp).CreateAsync(tenantId, rows["501234567"], null, userId, CancellationToken.None)));
        var open = Assert.Single(await scenario.WithAsync(sp => requests(sp).ListOpenAsync(tenantId, CancellationToken.None)));
        // The open request carries the issuer name without its NIF prefix, plus the row's total.
        Assert.Equal(("Fornecedor Um Lda", 123.00m), (open.IssuerName, open.TotalAmount));
        Assert.Equal(EFaturaRecordState.RequestOpen, await state("501234567"));

        var exemption = await scenario.WithAsync(sp => query(sp).CreateSupplierExemptionForEFaturaRowAsync(
            tenantId, rows["502345678"], "Fornecedor não emite faturas em papel.", userId, CancellationToken.None));
        Assert.Equal(EFaturaRecordState.DocumentExempt, await state("502345678"));
        // For an exempt supplier, creation quietly returns null rather than throwing.
        Assert.Null(await scenario.WithAsync(sp => requests(sp).CreateAsync(tenantId, rows["502345678"], null, userId, CancellationToken.None)));
        Assert.Single(await scenario.WithAsync(sp => query(sp).ListSupplierExemptionsAsync(tenantId, false, EFaturaSupplierExemptionKind.no_document, CancellationToken.None)));
        // Revoking returns true and lifts the exemption, so the row is again eligible for a
        // request.
        Assert.True(await scenario.WithAsync(sp => query(sp).RevokeSupplierExemptionAsync(tenantId, exemption!.Id!.Value, userId, CancellationToken.None)));
        Assert.Equal(EFaturaRecordState.Pending, await state("502345678"));
    }
}
