/*
 * Financial account type, review state and provisioning source. The lower-case member names come
 * back unchanged through ToString.
 */
namespace PririVel.Domain.Financial;

public enum FinancialAccountType
{
    bank_account = 0,
    credit_card = 1,
    cash = 2,
    expense = 3,
    income = 4,
    unmapped = 5,
}

public enum FinancialAccountReviewStatus
{
    pending_review = 0,
    reviewed = 1,
}

public enum FinancialAccountProvisioningSource
{
    manual = 0,
    auto_statement = 1,
    system = 2,
}
