/*
 * Commercial mode of a company: direct or accounting-sponsored, numbered zero and one.
 */
namespace PririVel.Domain.Tenancy;

public enum CompanyCommercialMode
{
    Direct,
    AccountingSponsored,
}
