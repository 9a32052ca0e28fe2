/*
 * Enums and string codes for invoices and documents: how bank movement matches arise and end, PDF
 * readiness, list filters, tagging, document type, and a file's source, pipeline status and
 * lifecycle group.
 */
namespace PririVel.Domain.Invoices;

public enum BankMovementMatchOrigin
{
    auto_rule = 0,
    manual = 1,
    legacy_migration = 2,
    suggested = 3,
}

public enum BankMovementMatchStatus
{
    active = 0,
    removed = 1,
}

/// <summary>
/// These are lower-case string codes, and because they are const, callers compile the text in.
/// </summary>
public static class DeliveryPdfStatus
{
    public const string Pending = "pending";
    public const string Ready = "ready";
    public const string Failed = "failed";
}

public enum DocumentBankReconciliationFilter
{
    Reconciled = 0,
    Unreconciled = 1,
}

public enum DocumentEFaturaFilter
{
    Matched = 0,
    Exempt = 1,
    Pending = 2,
}

public enum DocumentEntityType
{
    invoice_file = 0,
    document_line = 1,
}

public enum DocumentEvidenceTier
{
    Structured = 0,
    Lexical = 1,
}

public enum DocumentPdfResolutionStatus
{
    Ready = 0,
    SourceMissing = 1,
    ConversionFailed = 2,
    InProgress = 3,
}

public enum DocumentTagSource
{
    ai = 0,
    manual = 1,
}

public enum DocumentTagType
{
    semantic = 0,
    classification = 1,
    reference = 2,
    system = 3,
}

public enum InvoiceDocType
{
    nota_credito = 0,
    outro = 1,
    recibo = 2,
    fatura = 3,
    extrato = 4,
}

public enum InvoiceDriveReprocessJobStatus
{
    pending = 0,
    running = 1,
    reprocessed = 2,
    failed = 3,
}

public enum InvoiceDuplicateMatchType
{
    ContentHash = 0,
    Semantic = 1,
}

public enum InvoiceFileLifecycleGroup
{
    Processing = 0,
    Completed = 1,
    RequiresAttention = 2,
}

/// <summary>
/// Unknown is 2 and capitalised, unlike drive and upload, so its ToString text is Unknown.
/// </summary>
public enum InvoiceFileSource
{
    drive = 0,
    upload = 1,
    Unknown = 2,
}

/// <summary>
/// processing and file_available take 7 and 8, after failed at 6, so sorting by value places them
/// last.
/// </summary>
public enum InvoiceFileStatus
{
    detected = 0,
    downloaded = 1,
    extracted = 2,
    renamed = 3,
    manifest_updated = 4,
    persisted = 5,
    failed = 6,
    processing = 7,
    file_available = 8,
}
