/*
 * Turns one parsed CSV row, whose cells are keyed by Portuguese header text, into an
 * EFaturaImportRow for a given import and tenant. Normalize reads the cells by header, splits the
 * issuer cell into NIF and name and the document cell into number and ATCUD, then parses the ISO
 * date and the three money amounts with the private helpers. If the issuer or document cell is
 * blank, or the date or any amount fails to parse, it returns a rejected row that keeps whatever
 * values were derived. Otherwise it returns an accepted row with a SHA-256 fingerprint. No mutable
 * state is shared; the money format and regex are read-only.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PririVel.Common.EFatura;
using PririVel.Domain.EFatura;

namespace PririVel.Application.EFatura;

/// <summary>
/// Normalizes one raw AT e-Fatura CSV row into a domain row.
/// Works off the parsed cells and emits an
/// <see cref="EFaturaImportRow"/> ready for persistence. Malformed cells produce
/// a rejected row (ParseStatus.rejected) with a safe error code, never a throw:
/// the import survives bad rows.
/// </summary>
public static partial class EFaturaRowNormalizer
{
    /// <summary>
    /// The spaces around the slash matter: a bare "/" inside a document number such as "FT 1/23" is
    /// not a split point.
    /// </summary>
    private const string DocumentAtcudSeparator = " / ";

    /// <summary>
    /// Dot groups and comma decimals, so "1.234,56" parses to 1234.56.
    /// </summary>
    private static readonly NumberFormatInfo AtMoneyFormat = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NumberDecimalDigits = 2,
    };

    /// <summary>
    /// Needs exactly nine leading digits, a hyphen with optional spaces around it, and a non-empty
    /// name. "123456789 - Acme" gives NIF "123456789" and name "Acme"; with eight digits or no
    /// hyphen the pattern fails.
    /// </summary>
    [GeneratedRegex(@"^(?<nif>\d{9})\s*-\s*(?<name>.+)$", RegexOptions.Compiled)]
    private static partial Regex IssuerWithNifPattern();

    public static EFaturaImportRow Normalize(EFaturaCsvRow row, Guid importId, string tenantId)
    {
        var cells = row.Cells;

        // A header missing from the row returns null, which every later check treats the same as
        // an empty cell.
        string? GetCell(string header)
            => cells.TryGetValue(header, out var value) ? value : null;

        var sector = NullIfEmpty(GetCell("Setor"));
        var issuerRaw = GetCell("Emitente");
        var documentRaw = GetCell("Nº Fatura / ATCUD");
        var typeRaw = NullIfEmpty(GetCell("Tipo"));
        var issueDateRaw = GetCell("Data Emissão");
        var totalRaw = GetCell("Total");
        var vatRaw = GetCell("IVA");
        var taxableRaw = GetCell("Base Tributável");
        var status = NullIfEmpty(GetCell("Situação"));
        var issuerComRaw = GetCell("Comunicação Emitente");
        var buyerComRaw = GetCell("Comunicação Adquirente");

        // Derive issuer NIF / legal name, tolerating the NIF-less variant.
        string? issuerNif = null;
        string? issuerName = null;
        if (!string.IsNullOrWhiteSpace(issuerRaw))
        {
            var match = IssuerWithNifPattern().Match(issuerRaw);
            if (match.Success)
            {
                issuerNif = match.Groups["nif"].Value;
                issuerName = match.Groups["name"].Value.Trim();
            }
            else
            {
                // When the pattern fails, the whole trimmed cell becomes the name and the NIF
                // stays null. The row can still be accepted.
                issuerName = issuerRaw.Trim();
            }
        }

        // Derive the normalized document number + ATCUD from the combined cell.
        string? documentNumberNormalized = null;
        string? atcud = null;
        if (!string.IsNullOrWhiteSpace(documentRaw))
        {
            // LastIndexOf splits at the final separator: "FT A/1 / ABC-9" gives number "FT A/1"
            // and ATCUD "ABC-9". A trailing " / " with nothing after it leaves the ATCUD null.
            var separatorIndex = documentRaw.LastIndexOf(DocumentAtcudSeparator, StringComparison.Ordinal);
            if (separatorIndex >= 0)
            {
                documentNumberNormalized = documentRaw[..separatorIndex].Trim();
                var candidate = documentRaw[(separatorIndex + DocumentAtcudSeparator.Length)..].Trim();
                atcud = candidate.Length == 0 ? null : candidate;
            }
            else
            {
                documentNumberNormalized = documentRaw.Trim();
            }
        }

        var issueDate = TryParseIsoDate(issueDateRaw);
        var totalAmount = TryParsePtMoney(totalRaw);
        var vatAmount = TryParsePtMoney(vatRaw);
        var taxableBaseAmount = TryParsePtMoney(taxableRaw);

        // Fingerprint only needs to change when the source content changes; it is
        // computed from already-normalized values so byte-identical exports collide.

        // Required fields: issuer (raw, with or without NIF), document, date, amounts.
        // Only a non-empty issuer cell is required rather than a valid NIF.
        var hasMissingRequired =
            string.IsNullOrWhiteSpace(issuerRaw)
            || string.IsNullOrWhiteSpace(documentRaw)
            || issueDate is null
            || totalAmount is null
            || vatAmount is null
            || taxableBaseAmount is null;

        // Rejected rows get no Fingerprint.
        if (hasMissingRequired)
        {
            return new EFaturaImportRow
            {
                TenantId = tenantId,
                ImportId = importId,
                RowNumber = row.RowNumber,
                ParseStatus = EFaturaRowParseStatus.rejected,
                ErrorCode = "missing_or_unparseable_required_field",
                ErrorMessageSafe = "Linha não processada: um ou mais campos obrigatórios estão ausentes ou não puderam ser interpretados.",

                Sector = sector,
                IssuerIdentifierRaw = issuerRaw,
                IssuerNif = issuerNif,
                IssuerName = issuerName,
                DocumentNumberRaw = documentRaw,
                DocumentNumberNormalized = documentNumberNormalized,
                Atcud = atcud,
                DocumentTypeAt = typeRaw,
                IssueDate = issueDate,
                TotalAmount = totalAmount,
                VatAmount = vatAmount,
                TaxableBaseAmount = taxableBaseAmount,
                AtStatus = status,
                IssuerCommunication = ParseAtBoolean(issuerComRaw),
                BuyerCommunication = ParseAtBoolean(buyerComRaw),
                RawRowJson = row.RawJson,
                CreatedUtc = DateTime.UtcNow,
            };
        }

        // Keys on the NIF when present, else the raw issuer cell, and on the ATCUD when present,
        // else the document number. The amounts are left out, so rows that differ only in amounts
        // get the same fingerprint. issueDate is non-null here because the required-field check
        // has passed.
        var fingerprint = ComputeFingerprint(issuerNif ?? issuerRaw, atcud ?? documentNumberNormalized, issueDate!.Value);

        return new EFaturaImportRow
        {
            TenantId = tenantId,
            ImportId = importId,
            RowNumber = row.RowNumber,
            ParseStatus = EFaturaRowParseStatus.accepted,
            Fingerprint = fingerprint,

            Sector = sector,
            IssuerIdentifierRaw = issuerRaw!,
            IssuerNif = issuerNif,
            IssuerName = issuerName,
            DocumentNumberRaw = documentRaw!,
            DocumentNumberNormalized = documentNumberNormalized,
            Atcud = atcud,
            DocumentTypeAt = typeRaw,
            IssueDate = issueDate,
            TotalAmount = totalAmount,
            VatAmount = vatAmount,
            TaxableBaseAmount = taxableBaseAmount,
            AtStatus = status,
            IssuerCommunication = ParseAtBoolean(issuerComRaw),
            BuyerCommunication = ParseAtBoolean(buyerComRaw),
            RawRowJson = row.RawJson,
            CreatedUtc = DateTime.UtcNow,
        };
    }

    private static string ComputeFingerprint(string? identifier, string? document, DateOnly issueDate)
    {
        // Trimming and lowercasing make rows that differ only in case or surrounding whitespace
        // hash alike. The material has the form "nif|atcud|yyyy-MM-dd", and the result is 64
        // lowercase hex characters.
        var normalizedIdentifier = (identifier ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedDocument = (document ?? string.Empty).Trim().ToLowerInvariant();
        var material = $"{normalizedIdentifier}|{normalizedDocument}|{issueDate:yyyy-MM-dd}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    private static DateOnly? TryParseIsoDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Only the exact yyyy-MM-dd form parses. Day-first values or values with a time part
        // return null, which rejects the row.
        return DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Parses the Portuguese money format seen in the AT export: amounts carry a
    /// trailing " €", a "." thousands separator and a "," decimal separator
    /// (e.g. "10,00 €", "33,90 €", "57,00 €"). Sample data shows no negatives but
    /// a leading "-" is accepted for robustness. Returns null on unparseable input.
    /// </summary>
    internal static decimal? TryParsePtMoney(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var cleaned = value.Trim();
        // Removes every "€" in the string, not only a trailing one, then trims again so the space
        // before it goes too: "1.234,56 €" becomes "1.234,56".
        cleaned = cleaned.Replace("€", string.Empty).Trim();
        if (cleaned.Length == 0)
            return null;

        // NumberStyles.Number allows a leading sign, group separators and surrounding spaces. A
        // lone "€" was already turned into null by the length check above.
        return decimal.TryParse(cleaned, NumberStyles.Number, AtMoneyFormat, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// A blank cell maps to false and "X" in any case to true. Any other text maps to null, so null
    /// marks an unrecognized value rather than an empty one.
    /// </summary>
    private static bool? ParseAtBoolean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.Trim().Equals("X", StringComparison.OrdinalIgnoreCase) ? true : null;
    }
}
