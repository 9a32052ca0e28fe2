/*
 * Works monthly summary jobs in two stages, with the generated text as a checkpoint. RunAsync
 * first claims a batch under this instance's worker id and a lease, then processes each job in
 * turn. When a job has no FinalContent, ProcessAsync composes, renders and saves it. It then
 * uploads the text to Drive. A job returned to drive_pending already holds its content, so a later
 * run skips composing and only retries the upload.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Reconciliation;

namespace PririVel.Application.Reconciliation;

/// <summary>
/// Works the monthly summary jobs that <see cref="IMonthlyReconciliationSummaryService.RequestAsync"/>
/// queues: composes and renders the summary once (generated), then stores it as a text file in the
/// period's month folder under the company's Drive root (completed). A Drive failure leaves the job
/// drive_pending for a later run; a failure to compose fails it.
/// </summary>
public sealed class MonthlyReconciliationSummaryTask : IJobMaintenanceTask
{
    private const int BatchSize = 20;
    /// <summary>
    /// Passed with the worker id to TryClaimNextAsync for each claim.
    /// </summary>
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(10);

    private readonly IMonthlyReconciliationSummaryRepository _jobs;
    private readonly IMonthlyReconciliationSummaryService _summaries;
    private readonly IGoogleDriveAuthService _auth;
    private readonly ITenantDriveRootFolderService _roots;
    private readonly IDriveFolderResolver _folders;
    private readonly IGoogleDriveFileService _files;
    private readonly ILogger<MonthlyReconciliationSummaryTask>? _logger;
    /// <summary>
    /// Machine, process id and a fresh GUID, so two task instances in the same process still claim
    /// under different ids.
    /// </summary>
    private readonly string _workerId = $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";

    public MonthlyReconciliationSummaryTask(
        IMonthlyReconciliationSummaryRepository jobs,
        IMonthlyReconciliationSummaryService summaries,
        IGoogleDriveAuthService auth,
        ITenantDriveRootFolderService roots,
        IDriveFolderResolver folders,
        IGoogleDriveFileService files,
        ILogger<MonthlyReconciliationSummaryTask>? logger = null)
    {
        _jobs = jobs;
        _summaries = summaries;
        _auth = auth;
        _roots = roots;
        _folders = folders;
        _files = files;
        _logger = logger;
    }

    public string Name => "monthly_reconciliation_summaries";

    /// <summary>
    /// Claims up to BatchSize jobs before working any, so a job sent back to drive_pending is not
    /// claimed again in the same run. Returns how many jobs were completed.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        var claimed = new List<MonthlyReconciliationJob>();
        // Stops at BatchSize claims or at the first attempt that returns null.
        while (claimed.Count < BatchSize && await _jobs.TryClaimNextAsync(_workerId, Lease, cancellationToken) is { } job)
            claimed.Add(job);

        var completed = 0;
        foreach (var job in claimed)
        {
            if (await ProcessAsync(job, cancellationToken))
                completed++;
        }
        return completed;
    }

    private async Task<bool> ProcessAsync(MonthlyReconciliationJob job, CancellationToken ct)
    {
        // Period must be yyyy-MM: "2024-03" gives Year 2024 and Month 3. Any other format throws
        // here, before either try block, so the exception leaves RunAsync and the remaining
        // claimed jobs are not worked in this run.
        var period = DateTime.ParseExact(job.Period, "yyyy-MM", CultureInfo.InvariantCulture);
        var content = job.FinalContent;
        if (content is null)
        {
            try
            {
                // A null AccountIdsJson, or the JSON literal null, yields an empty account list.
                var summary = await _summaries.ComposeAsync(new MonthlyReconciliationSummaryRequest
                {
                    TenantId = job.TenantId,
                    RequestedByUserId = job.RequestedByUserId,
                    Year = period.Year,
                    Month = period.Month,
                    FinancialAccountIds = System.Text.Json.JsonSerializer.Deserialize<Guid[]>(job.AccountIdsJson ?? "[]") ?? [],
                }, ct);
                content = _summaries.Render(summary);
                // Lowercase hex SHA-256 of the same UTF-8 bytes that are later uploaded.
                var sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
                // Saved before any Drive call, so a later Drive failure keeps the text and the
                // next run skips composing.
                await _jobs.SaveGeneratedAsync(job.Id, content, content, sha256, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex, "Monthly reconciliation summary failed. Job={JobId}", job.Id);
                // A compose, render or save failure marks the job failed; this task does not pick
                // it up again.
                await _jobs.MarkFailedAsync(job.Id, "summary_failed", ct);
                return false;
            }
        }

        try
        {
            var drive = await _auth.CreateAsync(job.TenantId, job.RequestedByUserId, ct);
            // A missing root folder throws, so the catch below treats it as a Drive failure and
            // leaves the job drive_pending.
            var rootId = await _roots.ResolveTenantRootFolderIdAsync(drive, job.TenantId, job.RequestedByUserId, ct)
                ?? throw new InvalidOperationException("A pasta da empresa no Google Drive não foi encontrada.");
            var folderId = await _folders.EnsureMonthFolderIdUnderRootAsync(drive, rootId, period.Year, period.Month, ct);
            // For example, period 2024-03 gives "Resumo de conciliação 2024-03.txt".
            var name = $"Resumo de conciliação {job.Period}.txt";
            await using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            var uploaded = await _files.UploadFileAsync(drive, folderId, name, stream, "text/plain", ct);
            await _jobs.MarkDriveCompletedAsync(job.Id, folderId, uploaded.Id, name, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Monthly reconciliation summary not stored in Drive. Job={JobId}", job.Id);
            // Reached by a failure in authentication, folder resolution, upload or the completion
            // write; the job's saved content is kept.
            await _jobs.MarkDrivePendingAsync(job.Id, "drive_unavailable", ct);
            return false;
        }
    }
}
