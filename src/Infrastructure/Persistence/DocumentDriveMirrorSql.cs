namespace PririVel.Infrastructure.Persistence;

// Shared SUBSELECT fragments for the queued Drive document mirror
// decision (migration 018), kept here so the claim predicate and the
// enqueue decision cannot drift apart. Each fragment references the
// caller's `documents` table alias `d`.
internal static class DocumentDriveMirrorSql
{
    // A mirrorable original: read-time-verified confined PDF.
    internal const string ReadyDeliveryPdf =
        "(d.delivery_pdf_status = 'ready'\n" +
        "    AND NULLIF(btrim(d.delivery_pdf_path), '') IS NOT NULL\n" +
        "    AND NULLIF(btrim(d.delivery_pdf_sha256), '') IS NOT NULL)";

    // A mirrorable original: PDF upload never gets a delivery-PDF row
    // (migration 021, contract delivery-pdf.isMirrorablePdfUpload).
    internal const string PdfOriginal =
        "(d.delivery_pdf_status IS NULL\n" +
        "    AND NULLIF(btrim(d.file_local_path), '') IS NOT NULL\n" +
        "    AND lower(btrim(d.file_local_path)) LIKE '%.pdf')";

    // Has a mirrorable original (either arm).
    internal const string Deliverable =
        "(" + ReadyDeliveryPdf + " OR " + PdfOriginal + ")";
}
