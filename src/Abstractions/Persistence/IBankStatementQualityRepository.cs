namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Consultas somente-leitura para o snapshot de qualidade de extratos bancários.
/// </summary>
public interface IBankStatementQualityRepository
{
    /// <summary>
    /// Read-only aggregate over the given time window for one tenant.
    /// </summary>
    Task<BankStatementQualitySnapshotRow> GetSnapshotAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken ct);
}
