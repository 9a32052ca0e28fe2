/*
 * Exception for a bank statement capacity denial that keeps the denial value.
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankStatementCapacityException : InvalidOperationException
{
    /// <summary>
    /// The message is the denial's meter code, or "bank_statement_capacity" when no code is mapped.
    /// </summary>
    public BankStatementCapacityException(BankStatementMeterDenial denial)
        : base(BankStatementMeterCodes.For(denial) ?? "bank_statement_capacity")
    {
        Denial = denial;
    }

    public BankStatementMeterDenial Denial { get; }
}
