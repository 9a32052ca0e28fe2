namespace PririVel.Abstractions.Persistence;

/// <summary>Abstração do snapshot SQL global do gate (mesmos predicados do hotfix inline).</summary>
public interface IBankStatementCutoverGateRepository
{
    /// <summary>
    /// Global snapshot across tenants for the given UTC window, not tenant-scoped.
    /// </summary>
    Task<BankStatementCutoverGateSnapshotRow> GetGlobalSnapshotAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken ct);
}
