/*
 * One page of import rows with each row's state keyed by Guid, the overall total and optional
 * counts per state.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaRecordListPage
{
    public IReadOnlyList<EFaturaImportRow> Items { get; init; } = Array.Empty<EFaturaImportRow>();
    public IReadOnlyDictionary<Guid, EFaturaRecordState> ItemStates { get; init; } = new Dictionary<Guid, EFaturaRecordState>();
    public int Total { get; init; }
    public IReadOnlyDictionary<EFaturaRecordState, int>? StateCounts { get; init; }
}
