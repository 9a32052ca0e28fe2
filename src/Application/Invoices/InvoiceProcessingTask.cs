using Microsoft.Extensions.Logging;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;

namespace PririVel.Application.Invoices;

/// <summary>
/// The polling loop of document processing: lists the documents waiting for it
/// (<see cref="IInvoiceRepository.ListReprocessableAsync"/>) and runs each through the processor,
/// with a Drive client of the document's user for a Drive-sourced one.
/// </summary>
public sealed class InvoiceProcessingTask : IJobMaintenanceTask
{
    private const int BatchSize = 20;

    private readonly IInvoiceRepository _invoices;
    private readonly IInvoiceProcessor _processor;
    private readonly IGoogleDriveAuthService _driveAuth;
    private readonly ILogger<InvoiceProcessingTask>? _logger;

    public InvoiceProcessingTask(
        IInvoiceRepository invoices,
        IInvoiceProcessor processor,
        IGoogleDriveAuthService driveAuth,
        ILogger<InvoiceProcessingTask>? logger = null)
    {
        _invoices = invoices;
        _processor = processor;
        _driveAuth = driveAuth;
        _logger = logger;
    }

    public string Name => "document_processing";

    /// <summary>
    /// Returns how many documents a run took up, whatever their outcome; a document that another
    /// worker holds is passed over, and a failure to reach Drive leaves the document for a later run.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        var processed = 0;
        foreach (var candidate in await _invoices.ListReprocessableAsync(BatchSize, null, cancellationToken))
        {
            try
            {
                using var drive = candidate.IsDriveSource ? await _driveAuth.CreateAsync(candidate.TenantId, candidate.UserId, cancellationToken) : null;
                var result = await _processor.ProcessAsync(drive!, candidate, cancellationToken);
                if (result.Status is not null)
                    processed++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex, "Document processing failed. Tenant={TenantId} File={FileId}", candidate.TenantId, candidate.DriveFileId);
            }
        }

        return processed;
    }
}
