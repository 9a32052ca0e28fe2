/*
 * Checks that TransactionClassificationService turns a bank statement line's movement type, signed
 * amount and hints into a direction, a nature and a confidence.
 */
using PririVel.Application.BankMovements;
using PririVel.Domain.Financial;

namespace PririVel.Tests.Bank;

public class TransactionClassificationServiceTests
{
    private readonly TransactionClassificationService _classifier = new();

    /// <summary>
    /// With MovType null, the sign of Amount decides the direction, so -40 gives outflow. A credit
    /// with utilities_and_telecom is expected to give unknown. An unrecognised category with the
    /// hint "fee" takes its nature from the hint.
    /// </summary>
    [Theory]
    [InlineData("debito", 12.5, "utilities_and_telecom", null, TransactionDirection.outflow, TransactionNature.operational_expense)]
    [InlineData("credito", 100, "revenue", null, TransactionDirection.inflow, TransactionNature.sale_collection)]
    [InlineData(null, -40, "taxes_and_government", null, TransactionDirection.outflow, TransactionNature.tax)]
    [InlineData("credito", 10, "utilities_and_telecom", null, TransactionDirection.inflow, TransactionNature.unknown)]
    [InlineData("debito", 5, "not_a_category", "fee", TransactionDirection.outflow, TransactionNature.fee)]
    public void Classifies_direction_and_nature(string? movType, double amount, string category, string? natureHint,
        TransactionDirection direction, TransactionNature nature)
    {
        var result = _classifier.ClassifyBankStatementLine(new BankStatementTransactionClassificationInput
        {
            TenantId = "t1",
            MovType = movType,
            Amount = (decimal)amount,
            CategoryHint = category,
            NatureHint = natureHint
        });

        Assert.Equal(direction, result.Direction);
        Assert.Equal(nature, result.Nature);
        // Confidence must be zero exactly when the nature is unknown, and non-zero otherwise.
        Assert.Equal(nature == TransactionNature.unknown, result.Confidence == 0m);
        // In the only hinted case the category is "not_a_category", which must come back as
        // "uncategorized".
        if (natureHint is not null)
            Assert.Equal("uncategorized", result.Category);
    }
}
