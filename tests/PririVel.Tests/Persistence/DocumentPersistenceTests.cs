/*
 * Exercises the document-side repositories against the shared test database, with each test
 * working in a fresh tenant from NewId. Most tests seed a document through SeedDocumentAsync and
 * then take one repository through a sequence such as create, read, claim, mark and delete,
 * checking each state through the same unit of work. Listings that take no tenant are narrowed
 * with predicate asserts on the seeded id.
 */
using PririVel.Domain.Invoices;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>Documents: lines and payment candidates, tags, payment references, delegated provenance,
/// delivery PDFs, Drive mirrors and the Drive reprocess jobs.</summary>
public sealed class DocumentPersistenceTests(DatabaseFixture db) : PersistenceTest(db)
{
    /// <summary>
    /// Inserts a persisted document with raw SQL and returns its new id. Its fixed issue date of
    /// 2025-06-15 and total of 100 are what the payment-candidate window, the misfiled-mirror month
    /// check and the line assertions below rely on. The stored file name is the id followed by
    /// .pdf.
    /// </summary>
    private async Task<Guid> SeedDocumentAsync(string tenant, string user, string source = "upload", string? localPath = "files/a.pdf")
    {
        var id = Guid.NewGuid();
        await Exec("""
            insert into document_files (id, tenant_id, user_id, source, status, doc_type, issue_date, total_amount, file_local_path, current_file_name)
            values (@id, @tenant, @user, @source, 'persisted', 'FT', '2025-06-15', 100, @localPath, @name)
            """, new { id, tenant, user, source, localPath, name = id + ".pdf" });
        return id;
    }

    /// <summary>
    /// Seeds one invoice line and a processed bank statement debit of -100 dated 2025-06-20. For an
    /// invoice total of 100 and a window from June 1 to July 1, the test expects that debit to come
    /// back as the only payment candidate, carrying its statement's file name.
    /// </summary>
    [Fact]
    public async Task LinesAndPaymentCandidatesRead()
    {
        var tenant = NewId("tenant");
        var invoice = await SeedDocumentAsync(tenant, "u");
        await Exec("insert into document_lines (tenant_id, user_id, invoice_file_id, line_no, description, line_total, mov_date) values (@tenant, 'u', @invoice, 1, 'Serviço', 100, '2025-06-15')",
            new { tenant, invoice });
        var import = Guid.NewGuid();
        var line = Guid.NewGuid();
        await Exec("insert into bank_statement_imports (id, tenant_id, user_id, source_type, source_id, status, original_file_name) values (@import, @tenant, 'u', 'upload', 's', 'completed', 'extrato.pdf')", new { import, tenant });
        await Exec("insert into bank_statement_lines (id, import_id, tenant_id, line_no, amount, mov_date, status, currency, description, mov_type) values (@line, @import, @tenant, 1, -100, '2025-06-20', 'processed', 'EUR', 'TRF', 'debito')",
            new { line, import, tenant });

        var lines = new InvoiceLineRepository(Uow);
        var read = Assert.Single(await lines.ListByInvoiceAsync(tenant, "u", invoice, Ct));
        Assert.Equal((new DateTime(2025, 6, 15), 100m), (read.MovDate!.Value, read.LineTotal!.Value));
        var candidate = Assert.Single(await lines.ListPaymentCandidatesAsync(tenant, "u", invoice, 100m, new DateTime(2025, 6, 1), new DateTime(2025, 7, 1), Ct));
        Assert.Equal((line, "extrato.pdf"), (candidate.Id, candidate.StatementName));
        // GetPaymentCandidateAsync finds the same statement line by its own id instead of through
        // the invoice.
        Assert.Equal(line, (await lines.GetPaymentCandidateAsync(tenant, "u", line, Ct))!.Id);
    }

    /// <summary>
    /// The two upserts share tenant, entity, tag type and key and differ only in value, and exactly
    /// one tag holding the later value is expected. DeleteAsync reports true when it removed that
    /// tag, after which the entity lists none.
    /// </summary>
    [Fact]
    public async Task TagsUpsertListAndDelete()
    {
        var tags = new DocumentEntityTagRepository(Uow);
        var tenant = NewId("tenant");
        var entity = Guid.NewGuid();
        DocumentEntityTag Tag(string value) => new()
        {
            TenantId = tenant, EntityType = DocumentEntityType.invoice_file, EntityId = entity, TagType = DocumentTagType.semantic,
            TagKey = "categoria", TagValue = value, TagNormalized = value.ToLowerInvariant(), TagSource = DocumentTagSource.manual, Confidence = 1m,
        };

        await tags.UpsertAsync(Tag("Energia"), Ct);
        await tags.UpsertAsync(Tag("Água"), Ct);
        Assert.Equal("Água", Assert.Single(await tags.ListByEntityIdsAsync(tenant, DocumentEntityType.invoice_file, [entity], Ct)).TagValue);
        Assert.True(await tags.DeleteAsync(tenant, DocumentEntityType.invoice_file, entity, DocumentTagType.semantic, "categoria", Ct));
        Assert.Empty(await tags.ListByEntityAsync(tenant, DocumentEntityType.invoice_file, entity, Ct));
    }

    /// <summary>
    /// The second upsert for the same invoice replaces the reference. DeleteDerivedAsync returns
    /// false for the old value and true for the stored one, so the removal depends on the given
    /// reference matching what is stored.
    /// </summary>
    [Fact]
    public async Task PaymentReferenceUpsertAndDerivedDelete()
    {
        var references = new InvoicePaymentReferenceRepository(Uow);
        var tenant = NewId("tenant");
        var invoice = Guid.NewGuid();

        await references.UpsertAsync(new InvoicePaymentReference { TenantId = tenant, InvoiceFileId = invoice, PaymentReference = "123 456 789", Source = "ai" }, Ct);
        await references.UpsertAsync(new InvoicePaymentReference { TenantId = tenant, InvoiceFileId = invoice, PaymentReference = "999", Source = "ai" }, Ct);
        Assert.Equal("999", (await references.GetByInvoiceAsync(tenant, invoice, Ct))!.PaymentReference);
        Assert.False(await references.DeleteDerivedAsync(tenant, invoice, "123 456 789", "ai", Ct));
        Assert.True(await references.DeleteDerivedAsync(tenant, invoice, "999", "ai", Ct));
    }

    /// <summary>
    /// A user row is seeded with SQL, and the provenance read back is expected to carry that user's
    /// name next to the relationship id passed to CreateAsync.
    /// </summary>
    [Fact]
    public async Task DelegatedProvenanceNamesTheActor()
    {
        var provenance = new DocumentDelegatedProvenanceRepository(Uow);
        var user = NewId("user");
        var document = Guid.NewGuid();
        await Exec("insert into \"user\" (id, email, name) values (@user, @email, 'Rui')", new { user, email = user + "@x.pt" });

        await provenance.CreateAsync(document, "rel-1", user, Ct);
        var read = (await provenance.GetByDocumentIdAsync(document, Ct))!;
        Assert.Equal(("rel-1", "Rui"), (read.AccountingRelationshipId, read.ActorName));
    }

    /// <summary>
    /// The on-demand claim counts one document. Clearing delivery_pdf_started_utc by hand makes the
    /// document claimable again, so ClaimPendingAsync takes it a second time and its attempt count
    /// reaches 2. After MarkReadyAsync, the PDF source shows Ready with the stored path.
    /// </summary>
    [Fact]
    public async Task DeliveryPdfClaimReadyAndSources()
    {
        var pdfs = new DeliveryPdfRepository(Uow);
        var tenant = NewId("tenant");
        var document = await SeedDocumentAsync(tenant, "u");

        Assert.Equal(1, await pdfs.TryClaimOnDemandAsync(document, tenant, 3, 10, Ct));
        await Exec("update document_files set delivery_pdf_started_utc = null where id = @document", new { document });
        var claimed = Assert.Single(await pdfs.ClaimPendingAsync(1000, 3, 10, Ct), w => w.DocumentFileId == document);
        Assert.Equal(2, claimed.AttemptCount);
        Assert.True(await pdfs.MarkReadyAsync(document, tenant, "u", "pdf/a.pdf", "sha", Ct));
        var source = Assert.Single(await pdfs.ListPdfSourcesAsync(tenant, [document], Ct));
        Assert.Equal((DeliveryPdfStatus.Ready, "pdf/a.pdf"), (source.DeliveryPdfStatus, source.DeliveryPdfPath));
    }

    /// <summary>
    /// The mirror is filed under month 1 of 2025 while the document was issued in June, which is
    /// what the listing reports as misfiled. After MarkRelocatedAsync moves it from 2025/1 to
    /// 2025/6, it no longer appears among up to 1000 listed candidates.
    /// </summary>
    [Fact]
    public async Task MisfiledDriveMirrorIsListedAndRelocated()
    {
        var relocation = new DriveMirrorRelocationRepository(Uow, Db.DataSource);
        var tenant = NewId("tenant");
        var document = await SeedDocumentAsync(tenant, "u");
        var mirror = Guid.NewGuid();
        await Exec("insert into tenant_drive_connections (tenant_id, user_id, root_folder_name) values (@tenant, 'u', 'PririVel')", new { tenant });
        await Exec("insert into document_drive_mirrors (id, tenant_id, user_id, document_file_id, target_year, target_month, status, drive_file_id) values (@mirror, @tenant, 'u', @document, 2025, 1, 'mirrored', 'drv')",
            new { mirror, tenant, document });

        var candidate = Assert.Single(await relocation.ListMisfiledAsync(1000, [], Ct), c => c.MirrorId == mirror);
        Assert.Equal((1, new DateTime(2025, 6, 15)), (candidate.CurrentMonth, candidate.IssueDate));
        Assert.True(await relocation.MarkRelocatedAsync(mirror, 2025, 1, 2025, 6, "folder-6", Ct));
        Assert.DoesNotContain(await relocation.ListMisfiledAsync(1000, [], Ct), c => c.MirrorId == mirror);
    }

    /// <summary>
    /// TryBeginAsync moves a pending job to running the first time and returns null the second
    /// time, so a job is begun only once. The counts passed to CompleteAsync come back in the
    /// summary, where the second one, 4, is NewCandidates. A completed job can still be requeued.
    /// </summary>
    [Fact]
    public async Task DriveReprocessJobCreateBeginAndComplete()
    {
        var jobs = new InvoiceDriveReprocessJobRepository(Uow);
        var tenant = NewId("tenant");

        var id = await jobs.CreateAsync(tenant, "u", 2025, 6, Ct);
        Assert.Contains(await jobs.ListPendingAsync(1000, Ct), j => j.Id == id);
        Assert.Equal(InvoiceDriveReprocessJobStatus.running, (await jobs.TryBeginAsync(id, Ct))!.Status);
        Assert.Null(await jobs.TryBeginAsync(id, Ct));
        await jobs.CompleteAsync(id, 10, 4, 3, 1, 6, Ct);
        var summary = Assert.Single(await jobs.ListAsync(1000, Ct), j => j.Id == id);
        Assert.Equal(4, summary.NewCandidates);
        Assert.True(await jobs.RequeueAsync(id, Ct));
    }
}
