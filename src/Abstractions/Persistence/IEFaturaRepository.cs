/*
 * Declares storage for e-Fatura imports and their rows. It covers inserting an import together
 * with its rows, finding an import by tenant and content SHA-256, reading imports and rows by id,
 * paging records through a filter, and listing one import's accepted rows. The three unmatched-row
 * queries at the end return an empty list by default, so an implementation that does not override
 * them yields no candidates instead of failing.
 */
using PririVel.Domain.EFatura;

namespace PririVel.Abstractions.Persistence;

public interface IEFaturaRepository
{
    Task<EFaturaImport> InsertImportWithRowsAsync(EFaturaImport import, IReadOnlyList<EFaturaImportRow> rows, CancellationToken ct);
    Task<EFaturaImport?> GetByTenantAndContentSha256Async(string tenantId, string contentSha256, CancellationToken ct);
    Task<EFaturaImport?> GetImportByIdAsync(string tenantId, Guid importId, CancellationToken ct);
    Task<EFaturaRecordListPage> ListRecordsAsync(EFaturaRecordListFilter filter, CancellationToken ct);
    Task<EFaturaImportRow?> GetRecordByIdAsync(string tenantId, Guid recordId, CancellationToken ct);
    Task<IReadOnlyList<EFaturaImportRow>> ListRecordsByIdsAsync(string tenantId, IReadOnlyCollection<Guid> recordIds, CancellationToken ct);
    Task<IReadOnlyList<EFaturaImportRow>> ListAcceptedRowsByImportAsync(string tenantId, Guid importId, CancellationToken ct);

    /// <summary>
    /// excludeMatchedRowIds carries row ids the caller wants left out of the result.
    /// </summary>
    Task<IReadOnlyList<EFaturaImportRow>> ListUnmatchedByIssuerNifAsync(
        string tenantId, string issuerNif,
        IReadOnlyCollection<Guid> excludeMatchedRowIds, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<EFaturaImportRow>>(Array.Empty<EFaturaImportRow>());

    Task<IReadOnlyList<EFaturaImportRow>> ListUnmatchedByAtcudAsync(
        string tenantId, string atcud,
        IReadOnlyCollection<Guid> excludeMatchedRowIds, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<EFaturaImportRow>>(Array.Empty<EFaturaImportRow>());

    Task<IReadOnlyList<EFaturaImportRow>> ListUnmatchedAcceptedAsync(
        string tenantId, int? year, int? month, int limit, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<EFaturaImportRow>>(Array.Empty<EFaturaImportRow>());
}
