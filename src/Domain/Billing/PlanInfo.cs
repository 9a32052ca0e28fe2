namespace PririVel.Domain.Billing;

/// <summary>
/// Limits and price of one direct billing plan, as the plan policy serves it.
/// </summary>
public sealed record PlanInfo(
    string Key,
    string Label,
    decimal PriceEur,
    int InvoiceSoft,
    int InvoiceHard,
    int ReprocessSoft,
    int ReprocessHard,
    int UserSoft,
    int UserHard,
    int MaxTenants,
    int BankStatementImportsPerDay,
    int BankStatementLinesPerImport,
    string Notes);
