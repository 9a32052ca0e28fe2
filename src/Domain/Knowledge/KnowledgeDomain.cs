namespace PririVel.Domain.Knowledge;

/// <summary>
/// High-level Jurisdiction_Scope. Stable persisted integers (raw values are a
/// contract: never renumber, only append).
/// </summary>
public enum KnowledgeDomain
{
    /// <summary>
    /// Accounting* members use 0 to 7 and Tax* members use 8 to 15. Appended domains follow 15
    /// whatever their family, so a domain's family cannot be inferred from a numeric range.
    /// </summary>
    AccountingGeneral = 0,
    AccountingAccounts = 1,
    AccountingAssets = 2,
    AccountingInventory = 3,
    AccountingRevenue = 4,
    AccountingProvisions = 5,
    AccountingFinancial = 6,
    AccountingTax = 7,
    TaxVat = 8,
    TaxCorporate = 9,
    TaxWithholding = 10,
    TaxInvoicing = 11,
    TaxSaft = 12,
    TaxArchive = 13,
    TaxDeadlines = 14,
    TaxProcedure = 15,
}
