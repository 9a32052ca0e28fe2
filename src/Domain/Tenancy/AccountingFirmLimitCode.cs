/*
 * Reasons a firm-limited action is refused: not a firm, or a limit reached.
 */
namespace PririVel.Domain.Tenancy;

public enum AccountingFirmLimitCode
{
    NotAnAccountingFirm,
    ActiveClientLimitReached,
    ClientUserLimitReached,
}
