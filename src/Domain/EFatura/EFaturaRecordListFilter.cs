/*
 * Mutable filter for listing a tenant's e-Fatura records by period, issue date range, issuer, AT
 * document type, free text and state, paged at 25 rows from page 1.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaRecordListFilter
{
    /// <summary>
    /// TenantId defaults to an empty string rather than being required, so callers must set it
    /// before use.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public IReadOnlyList<string>? Periods { get; set; }
    public DateOnly? IssueDateFrom { get; set; }
    public DateOnly? IssueDateTo { get; set; }
    public string? IssuerSearch { get; set; }
    public IReadOnlyList<string>? DocumentTypesAt { get; set; }
    public string? Search { get; set; }
    public EFaturaRecordState? State { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;
}
