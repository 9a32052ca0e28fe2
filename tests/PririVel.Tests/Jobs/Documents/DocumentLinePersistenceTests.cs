using PririVel.Domain.Invoices;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;
using PririVel.Tests.Persistence;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// The extractor stand-in gives no lines, so processing never inserts any: SaveLinesAsync's insert is
/// run here, against a document registered the way the Drive scan registers one.
/// </summary>
public sealed class DocumentLinePersistenceTests(DatabaseFixture db) : PersistenceTest(db)
{
    [Fact]
    public async Task SavedLinesReplaceTheDocumentsEarlierLines()
    {
        var (tenant, user) = (NewId("tenant"), NewId("user"));
        var invoices = new InvoiceRepository(Uow);
        var documentId = await invoices.UpsertDetectedAsync(new InvoiceFile
        {
            Id = Guid.NewGuid(), TenantId = tenant, UserId = user, DriveFileId = "drive-1", CurrentFileName = "scan.pdf",
            Source = InvoiceFileSource.drive, Status = InvoiceFileStatus.detected, DetectedUtc = DateTime.UtcNow,
        }, Ct);
        InvoiceLine Line(int no, string description, decimal total) => new() { LineNo = no, Description = description, Quantity = 1, LineTotal = total, RawJson = "{}" };

        await invoices.SaveLinesAsync(tenant, user, "drive-1", [Line(1, "Consultoria", 100m), Line(2, "Deslocação", 23.5m)], Ct);
        await invoices.SaveLinesAsync(tenant, user, "drive-1", [Line(1, "Consultoria revista", 120m)], Ct);

        var line = Assert.Single(await new InvoiceLineRepository(Uow).ListByInvoiceAsync(tenant, user, documentId, Ct));
        Assert.Equal(("Consultoria revista", 120m), (line.Description, line.LineTotal));
    }
}
