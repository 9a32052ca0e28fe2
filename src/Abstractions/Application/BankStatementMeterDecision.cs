namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Outcome of a metering port call: whether the statement breached the plan limits.
    /// </summary>
    public sealed record BankStatementMeterDecision(bool ExceededPlanLimits);
}
