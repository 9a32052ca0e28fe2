/*
 * Query criteria for listing bank movements: tenant and user scope, optional period, date, amount
 * and account filters, sorting and paging.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Domain.Invoices;

public sealed class BankMovementListFilter
{
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Year, Month and Periods are separate inputs, and the type does not reconcile them.
    /// </summary>
    public int? Year { get; set; }
    public int? Month { get; set; }
    public List<string> Periods { get; set; } = new();
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public decimal? AmountFrom { get; set; }
    public decimal? AmountTo { get; set; }
    public bool? OnlyMatched { get; set; }
    public string? SortBy { get; set; }
    public string? SortDirection { get; set; }
    public Guid? FinancialAccountId { get; set; }
    public List<Guid> FinancialAccountIds { get; set; } = new();
    public string? Search { get; set; }
    /// <summary>
    /// When a caller sets neither, paging defaults to the first page of 25 items.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;
}
