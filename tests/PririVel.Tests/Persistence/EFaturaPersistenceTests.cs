/*
 * Checks the e-Fatura repositories against the shared database. Most tests start from ImportAsync,
 * which stores one completed import with two accepted rows in a fresh tenant and reads the rows
 * back with their database ids. Matches, requests and provenance then attach to the first row or
 * to the import. Each test walks one lifecycle: create, see a duplicate rejected with the
 * repository's conflict exception, read the active record, then remove, resolve or revoke it.
 */
using PririVel.Domain.EFatura;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>e-Fatura imports and rows, document matches and field overrides, document requests,
/// supplier exemptions and delegated import provenance.</summary>
public sealed class EFaturaPersistenceTests(DatabaseFixture db) : PersistenceTest(db)
{
    /// <summary>
    /// Builds an accepted row whose fingerprint and ATCUD embed the tenant and row number, so they
    /// differ across rows and tests. The issue day equals the row number, so row 1 is 2025-05-01,
    /// and the number must be a valid May day or DateOnly throws. ImportId stays empty because the
    /// rows are handed to InsertImportWithRowsAsync together with their import.
    /// </summary>
    private static EFaturaImportRow Row(string tenant, int number, string nif) => new()
    {
        TenantId = tenant, ImportId = Guid.Empty, RowNumber = number, ParseStatus = EFaturaRowParseStatus.accepted, Fingerprint = $"fp-{tenant}-{number}",
        IssuerNif = nif, IssuerName = "Fornecedor", Atcud = "ATC-" + number, DocumentNumberRaw = "FT 1/" + number,
        IssueDate = new DateOnly(2025, 5, number), TotalAmount = 12.3m, IssuerCommunication = true, RawRowJson = "{\"n\":1}",
    };

    /// <summary>
    /// The content hash is derived from the tenant, so the hash lookup can find exactly this
    /// import. The rows returned come from ListAcceptedRowsByImportAsync, which supplies the ids
    /// the other tests need.
    /// </summary>
    private async Task<(string Tenant, EFaturaImport Import, IReadOnlyList<EFaturaImportRow> Rows)> ImportAsync()
    {
        var tenant = NewId("tenant");
        var import = await new EFaturaRepository(Uow).InsertImportWithRowsAsync(new EFaturaImport
        {
            TenantId = tenant, ImportedByUserId = "u", OriginalFileName = "efatura.csv", ContentSha256 = "sha-" + tenant,
            SourceFileRelativePath = "x/efatura.csv", Status = EFaturaImportStatus.completed, RowCount = 2, AcceptedRowCount = 2, RejectedRowCount = 0,
        }, [Row(tenant, 1, "500000000"), Row(tenant, 2, "500000001")], Ct);
        return (tenant, import, await new EFaturaRepository(Uow).ListAcceptedRowsByImportAsync(tenant, import.Id!.Value, Ct));
    }

    /// <summary>
    /// Both rows are unmatched and dated May 2025. The issuer-NIF lookup therefore returns only the
    /// row with NIF 500000001, and the monthly listing with a limit of 10 returns both rows.
    /// </summary>
    [Fact]
    public async Task ImportWithRowsIsReadBackByHashAndIssuer()
    {
        var efatura = new EFaturaRepository(Uow);
        var (tenant, import, rows) = await ImportAsync();

        Assert.Equal(import.Id, (await efatura.GetByTenantAndContentSha256Async(tenant, "sha-" + tenant, Ct))!.Id);
        Assert.Equal(2, rows.Count);
        var row = (await efatura.GetRecordByIdAsync(tenant, rows[0].Id!.Value, Ct))!;
        Assert.Equal((new DateOnly(2025, 5, 1), true, 12.3m), (row.IssueDate!.Value, row.IssuerCommunication!.Value, row.TotalAmount!.Value));
        Assert.Single(await efatura.ListUnmatchedByIssuerNifAsync(tenant, "500000001", [], Ct));
        Assert.Equal(2, (await efatura.ListUnmatchedAcceptedAsync(tenant, 2025, 5, 10, Ct)).Count);
    }

    /// <summary>
    /// The match reasons round-trip as a list, and a second active match for the same row throws
    /// EFaturaDocumentMatchConflictException. A field override event is appended against the match
    /// before RemoveActiveByRowAsync leaves the tenant with no actively matched rows.
    /// </summary>
    [Fact]
    public async Task MatchCreateIsUniquePerRowAndRemovable()
    {
        var matches = new EFaturaDocumentMatchRepository(Uow);
        var (tenant, _, rows) = await ImportAsync();
        var document = Guid.NewGuid();
        EFaturaDocumentMatch Match() => new()
        {
            TenantId = tenant, EFaturaImportRowId = rows[0].Id!.Value, DocumentFileId = document, Status = EFaturaDocumentMatchStatus.active,
            MatchOrigin = EFaturaDocumentMatchOrigin.manual, MatchReasons = ["nif", "total"], CreatedByUserId = "u",
        };

        var created = await matches.CreateAsync(Match(), Ct);
        Assert.Equal(["nif", "total"], created.MatchReasons);
        await Assert.ThrowsAsync<EFaturaDocumentMatchConflictException>(() => matches.CreateAsync(Match(), Ct));
        Assert.Equal(created.Id, (await matches.GetActiveByDocumentAsync(tenant, document, Ct))!.Id);
        await matches.AppendFieldOverrideEventAsync(new EFaturaDocumentFieldOverrideEvent
        {
            TenantId = tenant, DocumentFileId = document, EFaturaMatchId = created.Id!.Value, FieldName = "total_amount", Action = "applied",
            SourceEntityId = rows[0].Id!.Value, AfterValueJson = "12.3", DedupKey = "d-" + tenant,
        }, Ct);

        Assert.True(await matches.RemoveActiveByRowAsync(tenant, rows[0].Id!.Value, "u", Ct));
        Assert.Empty(await matches.ListActiveMatchedRowIdsAsync(tenant, Ct));
    }

    /// <summary>
    /// A second request for a row that already has an open one throws a conflict. The reminder
    /// claim succeeds on the fresh request, and resolving it for a match leaves no open request for
    /// the row.
    /// </summary>
    [Fact]
    public async Task RequestOpenReminderAndResolve()
    {
        var requests = new EFaturaDocumentRequestRepository(Uow);
        var (tenant, _, rows) = await ImportAsync();
        var row = rows[0].Id!.Value;

        var request = await requests.CreateAsync(new EFaturaDocumentRequest { TenantId = tenant, EFaturaImportRowId = row, CreatedByUserId = "u" }, Ct);
        Assert.Equal(EFaturaDocumentRequestStatus.open, request.Status);
        await Assert.ThrowsAsync<EFaturaDocumentRequestConflictException>(() =>
            requests.CreateAsync(new EFaturaDocumentRequest { TenantId = tenant, EFaturaImportRowId = row, CreatedByUserId = "u" }, Ct));
        Assert.Single(await requests.ListOpenAsync(tenant, Ct));

        Assert.True(await requests.TryClaimReminderAsync(tenant, request.Id!.Value, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, Ct));
        Assert.True(await requests.ResolveOpenForMatchAsync(tenant, row, Guid.NewGuid(), Guid.NewGuid(), Ct));
        Assert.Null(await requests.GetOpenByRowAsync(tenant, row, Ct));
    }

    /// <summary>
    /// A duplicate create throws while the first exemption is active. After RevokeAsync, the
    /// exemption is still stored and is listed with status revoked when includeRevoked is true.
    /// </summary>
    [Fact]
    public async Task SupplierExemptionIsUniqueWhileActive()
    {
        var exemptions = new EFaturaSupplierExemptionRepository(Uow);
        var tenant = NewId("tenant");
        EFaturaSupplierExemption Exemption() => new()
        {
            TenantId = tenant, SupplierNif = "PT500000000", SupplierNifNormalized = "500000000", Kind = EFaturaSupplierExemptionKind.no_efatura,
            Status = EFaturaSupplierExemptionStatus.active, CreatedByUserId = "u",
        };

        var created = await exemptions.CreateAsync(Exemption(), Ct);
        await Assert.ThrowsAsync<EFaturaSupplierExemptionConflictException>(() => exemptions.CreateAsync(Exemption(), Ct));
        Assert.Equal(created.Id, (await exemptions.GetActiveByNifAsync(tenant, "500000000", EFaturaSupplierExemptionKind.no_efatura, Ct))!.Id);
        Assert.True(await exemptions.RevokeAsync(tenant, created.Id!.Value, "u", Ct));
        Assert.Equal(EFaturaSupplierExemptionStatus.revoked, Assert.Single(await exemptions.ListAsync(tenant, includeRevoked: true, null, Ct)).Status);
    }

    /// <summary>
    /// Seeds a firm tenant and an active accounting relationship with SQL. The provenance read back
    /// carries the relationship id and the name of the firm's tenant on that relationship.
    /// </summary>
    [Fact]
    public async Task DelegatedImportProvenanceNamesTheFirm()
    {
        var provenance = new EFaturaImportDelegatedProvenanceRepository(Uow);
        var (_, import, _) = await ImportAsync();
        var firm = NewId("firm");
        var relationship = NewId("rel");
        await Exec("insert into tenant (id, name) values (@firm, 'Contabilista Lda')", new { firm });
        await Exec("insert into accounting_relationships (id, accounting_tenant_id, client_tenant_id, status) values (@relationship, @firm, 'c', 'active')", new { relationship, firm });

        await provenance.CreateAsync(import.Id!.Value, relationship, "u", Ct);
        var read = (await provenance.GetByImportIdAsync(import.Id!.Value, Ct))!;
        Assert.Equal((relationship, "Contabilista Lda"), (read.AccountingRelationshipId, read.AccountingFirmName));
    }
}
