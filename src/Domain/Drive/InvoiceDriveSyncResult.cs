/*
 * Sync outcome carrying a message, where MirrorId defaults to null when omitted.
 */
using System;

namespace PririVel.Domain.Drive;

public sealed record InvoiceDriveSyncResult(
    InvoiceDriveSyncStatus Status,
    string Message,
    Guid? MirrorId = null);
