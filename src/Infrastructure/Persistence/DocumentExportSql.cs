namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// SQL fragments for firm-scoped document export selection.
///
/// Included selection is also bound to document_export_batches.requested_by_tenant_id because
/// document_export_items carries tenant_id for store isolation while tenant_uploader_id names the
/// effective company. A batch ledger owner and a company owner must not be collapsed into the
/// same authority.
///
/// Only ready/expired batches count as included.
/// </summary>
internal static class DocumentExportSql
{
    /// <summary>
    /// Bound by the caller to the requesting firm's tenant id; every Included fragment reads it, so
    /// one query can use only one firm.
    /// </summary>
    public const string FirmParameter = "@ExportFirm";

    /// <summary>
    /// documentAlias is spliced into the SQL text unquoted, so it must be a fixed table alias from
    /// code, never input; the document must expose tenant_id and id.
    /// </summary>
    public static string Included(string documentAlias) =>
        "EXISTS (SELECT 1 FROM document_export_items dei\n" +
        "        JOIN document_export_batches deb ON deb.id = dei.batch_id\n" +
        $"        WHERE dei.tenant_id = {documentAlias}.tenant_id AND dei.document_file_id = {documentAlias}.id AND dei.status = 'included'\n" +
        $"          AND deb.tenant_id = {documentAlias}.tenant_id AND deb.requested_by_tenant_id = {FirmParameter}\n" +
        "          AND deb.status IN ('ready', 'expired'))";

    /// <summary>
    /// True only when the path has a non-blank character: NULL, '' and '   ' all count as no stored
    /// file.
    /// </summary>
    public static string HasStoredFile(string documentAlias) =>
        "NULLIF(btrim(COALESCE(" + documentAlias + ".file_local_path, '')), '') IS NOT NULL";

    /// <summary>Persisted, extrato excluded; NO company scope.</summary>
    public static string Exportable(string documentAlias) =>
        documentAlias + ".status::text = 'persisted' AND " +
        "(lower(" + documentAlias + ".doc_type) IS DISTINCT FROM 'extrato')";
}
