/*
 * Result of an e-Fatura import attempt. Imported carries the counts and the id of the stored
 * import; Rejected carries only a status and a user-facing reason.
 */
namespace PririVel.Application.EFatura;

public sealed class EFaturaImportOutcome
{
    public required EFaturaImportOutcomeStatus Status { get; init; }

    public string? ImportId { get; init; }

    public int RowCount { get; init; }

    public int AcceptedRowCount { get; init; }

    public int RejectedRowCount { get; init; }

    public string? RejectionReason { get; init; }

    /// <summary>
    /// Any rejected row makes the status PartiallyImported, even when no row was accepted. For
    /// example, 3 rows with 0 accepted still gives PartiallyImported.
    /// </summary>
    public static EFaturaImportOutcome Imported(string importId, int rowCount, int acceptedRowCount, int rejectedRowCount)
        => new()
        {
            Status = rejectedRowCount > 0
                ? EFaturaImportOutcomeStatus.PartiallyImported
                : EFaturaImportOutcomeStatus.Imported,
            ImportId = importId,
            RowCount = rowCount,
            AcceptedRowCount = acceptedRowCount,
            RejectedRowCount = rejectedRowCount
        };

    /// <summary>
    /// Counts stay at zero and ImportId stays null for a rejected outcome.
    /// </summary>
    public static EFaturaImportOutcome Rejected(EFaturaImportOutcomeStatus status, string reason)
        => new()
        {
            Status = status,
            RejectionReason = reason
        };
}
