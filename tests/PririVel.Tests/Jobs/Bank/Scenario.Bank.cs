using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;
using PririVel.Domain.Invoices;
using PririVel.Application.Invoices;
using PririVel.Domain.Tenancy;

namespace PririVel.Tests.App;

/// <summary>Bank statements: uploads through the intake, the start's upload task, the imported lines.</summary>
public sealed partial class Scenario
{
    /// <summary>Uploads a statement PDF whose lines are `date;description;amount;balance`.</summary>
    public Task<BankStatementUploadIntakeResult> UploadStatementAsync(string tenantId, string userId, byte[] content,
        string fileName = "extrato.pdf") => WithAsync(sp =>
        sp.GetRequiredService<BankStatementUploadIntakeService>().IntakeAsync(new BankStatementUploadIntakeRequest
        {
            TenantId = tenantId,
            UserId = userId,
            RequesterRole = TenantUserRole.owner,
            OriginalFileName = fileName,
            DeclaredContentType = "application/pdf",
            Content = new MemoryStream(content),
        }, CancellationToken.None));

    /// <summary>Runs one maintenance task of the start's worker, found by its name, in a scope of its own.</summary>
    public Task<int> RunMaintenanceTaskAsync(string name) => WithAsync(sp =>
        sp.GetServices<IJobMaintenanceTask>().Single(t => t.Name == name).RunAsync(CancellationToken.None));

    /// <summary>The upload's row, whatever its status.</summary>
    public async Task<BankStatementUploadFile> UploadAsync(string tenantId, Guid uploadId) => (await WithAsync(sp =>
        sp.GetRequiredService<IBankStatementUploadRepository>().ListByIdsAsync(tenantId, [uploadId], CancellationToken.None))).Single();

    /// <summary>
    /// Runs the start's upload task until the upload is settled (the worker may hold it meanwhile);
    /// returns its row.
    /// </summary>
    public async Task<BankStatementUploadFile> ProcessUploadAsync(string tenantId, Guid uploadId)
    {
        for (var i = 0; ; i++)
        {
            await RunMaintenanceTaskAsync("bank_statement_uploads");
            var file = await UploadAsync(tenantId, uploadId);
            if (file.Status is not (BankStatementUploadStatus.pending or BankStatementUploadStatus.processing) || i == 40)
                return file;
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// A statement uploaded and processed by the start's upload task; returns the import and its lines.
    /// </summary>
    public async Task<(Guid ImportId, IReadOnlyList<BankStatementLine> Lines)> ImportStatementAsync(string tenantId, string userId,
        params string[] lines)
    {
        var upload = await UploadStatementAsync(tenantId, userId, Pdf(lines));
        Assert.True(upload.Status == BankStatementUploadIntakeStatus.Accepted, upload.RejectionReason);
        var file = await ProcessUploadAsync(tenantId, Guid.Parse(upload.UploadId!));
        Assert.True(file.Status == BankStatementUploadStatus.completed, file.ErrorMessage);
        var imported = await WithAsync(sp => sp.GetRequiredService<IBankStatementImportRepository>()
            .ListLinesByImportAsync(tenantId, file.ImportId!.Value, 1, 500, null, null, CancellationToken.None));
        return (file.ImportId!.Value, imported);
    }

    /// <summary>
    /// A statement handed straight to the ingestion service, as a host that extracted it itself would;
    /// returns the import and its lines.
    /// </summary>
    public async Task<(Guid ImportId, IReadOnlyList<BankStatementLine> Lines)> IngestStatementAsync(string tenantId, string userId,
        string? accountHint, params BankStatementIngestionLine[] lines)
    {
        for (var i = 0; i < lines.Length; i++)
            lines[i].LineNo = i + 1;
        var result = await WithAsync(sp => sp.GetRequiredService<IBankStatementIngestionService>().IngestAsync(new BankStatementIngestionRequest
        {
            TenantId = tenantId,
            UserId = userId,
            SourceType = "host",
            SourceId = Guid.NewGuid().ToString("N"),
            AccountExternalRefHint = accountHint,
            Lines = lines,
        }, CancellationToken.None));
        var imported = await WithAsync(sp => sp.GetRequiredService<IBankStatementImportRepository>()
            .ListLinesByImportAsync(tenantId, result.ImportId, 1, 500, null, null, CancellationToken.None));
        return (result.ImportId, imported);
    }

    /// <summary>One extracted movement: negative amounts are debits.</summary>
    public static BankStatementIngestionLine Movement(string date, string description, decimal amount, string? origin = null, decimal? balance = null) => new()
    {
        MovDate = DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture),
        AmountDate = DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture),
        Description = description,
        Origin = origin,
        Amount = amount,
        MovType = amount < 0 ? "debito" : "credito",
        AccountBalance = balance,
    };

    /// <summary>
    /// A reviewed bank account of the tenant's ledger. No service opens one: a host writes it
    /// through the registered repository, as this does.
    /// </summary>
    public Task<FinancialAccount> NewBankAccountAsync(string tenantId, string externalRef) => WithAsync(sp =>
        sp.GetRequiredService<IFinancialAccountRepository>().UpsertAsync(new FinancialAccount
        {
            TenantId = tenantId,
            Type = FinancialAccountType.bank_account,
            Name = "Conta à ordem " + externalRef[^4..],
            ExternalRef = externalRef,
        }, CancellationToken.None));

    /// <summary>Points an import at a ledger account (the import account override).</summary>
    public Task<BankStatementImportAccountOverrideResult> AssignAccountAsync(string tenantId, Guid importId, Guid accountId) => WithAsync(sp =>
        sp.GetRequiredService<IBankStatementFinancialPostingService>().ApplyImportAccountOverrideAsync(
            new BankStatementImportAccountOverrideRequest { TenantId = tenantId, ImportId = importId, FinancialAccountId = accountId }, CancellationToken.None));

    /// <summary>
    /// An uploaded invoice with its extraction recorded. Processing a document is tested in
    /// ProcessJobTests; here the extraction JSON that the processor saves is mapped and stored
    /// through the same repository calls, so the matching jobs start from a known total and date.
    /// </summary>
    public async Task<Guid> NewInvoiceAsync(string tenantId, string userId, AccountingRelationship? relationship,
        string number, decimal total, string issueDate, string supplierNif)
    {
        var upload = await UploadAsync(tenantId, userId, Pdf("Fatura " + number), number.Replace('/', '-') + ".pdf", relationship);
        Assert.True(upload.Status == InvoiceUploadIngestionStatus.Accepted, upload.RejectionReason);
        var id = Guid.Parse(upload.DocumentId!);
        var file = await WithAsync(sp => sp.GetRequiredService<IInvoiceManagementRepository>().GetByIdAsync(id, tenantId, userId, CancellationToken.None));
        var json = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["tipo_documento"] = "fatura", ["is_fatura"] = true, ["numero_fatura"] = number, ["data_emissao"] = issueDate,
            ["fornecedor_nif"] = supplierNif, ["fornecedor_nome"] = "Fornecedor " + supplierNif, ["total"] = total,
        });
        var extracted = InvoiceExtractionJsonMapper.Map(file!.DriveFileId, file.OriginalFileName ?? number, json);
        await WithAsync(async sp =>
        {
            var invoices = sp.GetRequiredService<IInvoiceRepository>();
            await invoices.SaveExtractionAsync(tenantId, userId, file.DriveFileId, extracted, CancellationToken.None);
            await invoices.MarkPersistedAsync(tenantId, userId, file.DriveFileId, CancellationToken.None);
            return 0;
        });
        return id;
    }
}
