/*
 * Gathers the criteria for listing one tenant's and user's documents: sorting, period, type and
 * status include and exclude lists, amount and issue-date ranges, search, supplier and
 * reconciliation, e-Fatura and export filters. InvoiceListPage returns one page of matches with
 * the overall count.
 */
using PririVel.Domain.Exports;

namespace PririVel.Domain.Invoices;

public sealed class InvoiceListFilter
{
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string? SortBy { get; set; }
    public string? SortDirection { get; set; }

    public IReadOnlyList<string>? Periods { get; set; }
    public int? Year { get; set; }
    public int? Month { get; set; }
    public IReadOnlyList<InvoiceDocType>? DocTypes { get; set; }
    public IReadOnlyList<InvoiceDocType>? ExcludeDocTypes { get; set; }
    public IReadOnlyList<InvoiceFileStatus>? Statuses { get; set; }
    public IReadOnlyList<InvoiceFileStatus>? ExcludeStatuses { get; set; }
    public decimal? AmountFrom { get; set; }
    public decimal? AmountTo { get; set; }
    public DateTime? IssueFrom { get; set; }
    public DateTime? IssueTo { get; set; }
    public string? Search { get; set; }
    public string? SupplierKey { get; set; }
    public DocumentBankReconciliationFilter? BankReconciliation { get; set; }
    public DocumentEFaturaFilter? EFatura { get; set; }
    public DocumentExportFilter? Export { get; set; }
    public string? ExportFirmTenantId { get; set; }

    /// <summary>
    /// Page numbering starts at 1 by default, with 25 items per page.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;
}

public sealed class InvoiceListPage
{
    public IReadOnlyList<InvoiceFile> Items { get; init; } = Array.Empty<InvoiceFile>();
    /// <summary>
    /// The overall match count, which can exceed Items.Count when there are more pages.
    /// </summary>
    public int Total { get; init; }
}
