/*
 * Holds one row of an e-Fatura import: its position, parse status and safe error text, a
 * fingerprint, the extracted invoice fields and the raw row as JSON.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaImportRow
{
    public Guid? Id { get; set; }

    public required string TenantId { get; init; }
    public required Guid ImportId { get; init; }

    public required int RowNumber { get; init; }

    /// <summary>
    /// Every invoice field below is nullable while RawRowJson is required, so the row's source data
    /// is stored even when fields could not be filled.
    /// </summary>
    public required EFaturaRowParseStatus ParseStatus { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessageSafe { get; init; }

    public string? Fingerprint { get; init; }

    public string? Sector { get; init; }
    /// <summary>
    /// The issuer identifier and document number are each kept in raw form beside a parsed or
    /// normalized value, so the source text survives any cleanup.
    /// </summary>
    public string? IssuerIdentifierRaw { get; init; }
    public string? IssuerNif { get; init; }
    public string? IssuerName { get; init; }
    public string? DocumentNumberRaw { get; init; }
    public string? DocumentNumberNormalized { get; init; }
    public string? Atcud { get; init; }
    public string? DocumentTypeAt { get; init; }
    public DateOnly? IssueDate { get; init; }
    public decimal? TotalAmount { get; init; }
    public decimal? VatAmount { get; init; }
    public decimal? TaxableBaseAmount { get; init; }
    public string? AtStatus { get; init; }
    public bool? IssuerCommunication { get; init; }
    public bool? BuyerCommunication { get; init; }
    public required string RawRowJson { get; init; }

    public DateTime CreatedUtc { get; init; }
}
