using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Drive;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Drive;

/// <summary>
/// Puts an uploaded document on the Drive mirror queue, in the month folder of its issue date.
/// Documents that came from Drive are there already.
/// </summary>
public sealed class InvoiceDriveSyncService : IInvoiceDriveSyncService
{
    private readonly IInvoiceManagementRepository _invoices;
    private readonly ITenantDriveConnectionRepository _connections;
    private readonly IDocumentDriveMirrorRepository _mirrors;

    public InvoiceDriveSyncService(
        IInvoiceManagementRepository invoices,
        ITenantDriveConnectionRepository connections,
        IDocumentDriveMirrorRepository mirrors)
    {
        _invoices = invoices;
        _connections = connections;
        _mirrors = mirrors;
    }

    /// <summary>
    /// A document of another tenant or user reads as Unauthorized. A mirrored document is never
    /// queued again, even when its issue date moved: relocation moves it. A failed mirror is queued
    /// again with a fresh retry budget.
    /// </summary>
    public async Task<InvoiceDriveSyncResult> QueueAsync(string tenantId, string userId, Guid invoiceId, CancellationToken ct)
    {
        var invoice = await _invoices.GetByIdAsync(invoiceId, tenantId, userId, ct);
        if (invoice is null)
            return new(InvoiceDriveSyncStatus.Unauthorized, "Documento não encontrado.");
        if (invoice.Source == InvoiceFileSource.drive)
            return new(InvoiceDriveSyncStatus.AlreadySynced, "O documento já está no Google Drive.");

        var connection = await _connections.GetEnabledAsync(tenantId, userId, ct);
        if (connection is null)
            return new(InvoiceDriveSyncStatus.MissingDriveConnection, "Ligue o Google Drive para sincronizar documentos.");
        if (string.IsNullOrWhiteSpace(invoice.FileLocalPath))
            return new(InvoiceDriveSyncStatus.MissingSourceFile, "O ficheiro original não está disponível.");
        if (invoice.IssueDate is not { } issueDate)
            return new(InvoiceDriveSyncStatus.MissingInvoiceDate, "O documento não tem data de emissão.");

        var current = await _mirrors.GetByDocumentFileIdAsync(tenantId, userId, invoiceId, ct);
        if (current?.Status == "mirrored")
            return new(InvoiceDriveSyncStatus.AlreadySynced, "O documento já está no Google Drive.", current.Id);
        if (current?.Status is "pending" or "processing")
            return new(InvoiceDriveSyncStatus.AlreadyQueued, "Sincronização em curso.", current.Id);

        var queued = await _mirrors.EnqueueAsync(
            invoiceId, tenantId, userId, issueDate.Year, issueDate.Month, invoice.ContentSha256, ct);
        return new(InvoiceDriveSyncStatus.Success, "Sincronização agendada.", queued.Id);
    }
}
