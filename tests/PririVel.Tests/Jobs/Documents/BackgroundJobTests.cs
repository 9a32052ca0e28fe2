using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Exports;
using PririVel.Domain.Exports;
using PririVel.Domain.Jobs;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// The start's worker claims a queued job, reschedules it with a backoff when storage fails,
/// runs it again to completion, and fails for good a job whose documents are all gone.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class BackgroundJobTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AJobIsRetriedAfterAStorageFailureAndOneWithNothingLeftFailsForGood()
    {
        var scenario = new Scenario(app);
        var (ownerId, _, clientTenantId, relationship) = await scenario.NewFirmWithClientAsync();
        var kept = await scenario.UploadAsync(clientTenantId, ownerId, Scenario.InvoicePdf("501234567", "FT 5/2026", "2026-01-05"), "a.pdf", relationship);
        var lost = await scenario.UploadAsync(clientTenantId, ownerId, Scenario.InvoicePdf("501234567", "FT 6/2026", "2026-01-06"), "b.pdf", relationship);
        await scenario.ProcessPendingAsync(clientTenantId);
        Task<DocumentExportRequestResult> Request(string id) => scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>()
            .RequestAsync(new RequestDocumentExportCommand(ownerId, clientTenantId, [Guid.Parse(id)]), Ct));
        async Task<BackgroundJob> JobOf(Guid exportId)
        {
            await using var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
            var id = await connection.QuerySingleAsync<Guid>("select id from background_jobs where context_id = @exportId", new { exportId });
            return (await scenario.WithAsync(sp => sp.GetRequiredService<IBackgroundJobRepository>().GetAsync(id, Ct)))!;
        }

        // A file where the export folder should be: the first run cannot write, the job waits out its backoff.
        var blocker = Path.Combine(app.FilesRoot, "exports", clientTenantId);
        Directory.CreateDirectory(Path.GetDirectoryName(blocker)!);
        await File.WriteAllTextAsync(blocker, "in the way");
        var retried = (await Request(kept.DocumentId!)).ExportId!.Value;
        var job = await JobOf(retried);
        for (var i = 0; i < 30 && (job.AttemptCount == 0 || job.Status == "processing"); i++)
        {
            await Task.Delay(200);
            job = await JobOf(retried);
        }
        Assert.Equal(("pending", 1, "storage_unavailable"), (job.Status, job.AttemptCount, job.ErrorCode));
        File.Delete(blocker);
        Assert.Equal("ready", (await scenario.WaitForExportAsync(ownerId, clientTenantId, retried)).Status);
        job = await JobOf(retried);
        Assert.Equal(("completed", 2, retried.ToString("D")), (job.Status, job.AttemptCount, job.ResultReference));

        // The only document's stored file is gone: the export fails for good on its first run.
        var stored = await scenario.DocumentAsync(clientTenantId, ownerId, lost.DocumentId!);
        File.Delete(Path.Combine(app.FilesRoot, stored.FileLocalPath!));
        var failed = (await Request(lost.DocumentId!)).ExportId!.Value;
        var status = await scenario.WaitForExportAsync(ownerId, clientTenantId, failed);
        Assert.Equal(("failed", "no_documents_available"), (status.Status, status.ErrorCode));
        job = await JobOf(failed);
        Assert.Equal(("failed", 1), (job.Status, job.AttemptCount));
    }
}
