using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.BankMovements;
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
}
