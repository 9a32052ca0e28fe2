/*
 * Parses a semicolon-delimited e-Fatura CSV export into rows keyed by normalized header names, and
 * sorts problems into two levels. File-level problems throw EFaturaCsvFileException and stop
 * parsing: an empty stream, a missing or unreadable header, too many columns, a missing required
 * column, unreadable CSV, or more than MaxRows data rows. Row-level problems are collected as
 * EFaturaCsvRowFailure and parsing continues: a wrong field count or an overlong field.
 * EFaturaCsvHeaders.Required lists the names that must be present after NormalizeHeader is applied
 * to the file's headers.
 */
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace PririVel.Common.EFatura;

public static class EFaturaCsvHeaders
{
    public const string Sector                 = "Setor";
    public const string Issuer                 = "Emitente";
    public const string DocumentNumber         = "Nº Fatura / ATCUD";
    public const string DocType                = "Tipo";
    public const string IssueDate              = "Data Emissão";
    public const string Total                  = "Total";
    public const string Vat                    = "IVA";
    public const string TaxableBase            = "Base Tributável";
    public const string Status                 = "Situação";
    public const string IssuerCommunication    = "Comunicação Emitente";
    public const string BuyerCommunication     = "Comunicação Adquirente";

    /// <summary>
    /// Each name is compared ordinally against the normalized headers, so case and accents must
    /// match exactly; extra columns in the file are allowed.
    /// </summary>
    public static readonly IReadOnlyList<string> Required =
    [
        Sector,
        Issuer,
        DocumentNumber,
        DocType,
        IssueDate,
        Total,
        Vat,
        TaxableBase,
        Status,
        IssuerCommunication,
        BuyerCommunication,
    ];
}

public sealed class EFaturaCsvFileException(EFaturaCsvFileErrorCode errorCode, string message)
    : Exception(message)
{
    public EFaturaCsvFileErrorCode ErrorCode { get; } = errorCode;
}

public sealed class EFaturaCsvRow
{
    /// <summary>
    /// Counts data records from 1, excluding the header; it is the record index, not the physical
    /// line, since a quoted field may span lines.
    /// </summary>
    public required int RowNumber { get; init; }
    /// <summary>
    /// Keys are normalized header names and values are trimmed; if two headers normalize to the
    /// same name, the later column's value wins.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Cells { get; init; }
    public required string RawJson { get; init; }
}

public sealed class EFaturaCsvRowFailure
{
    public required int RowNumber { get; init; }
    public required EFaturaCsvRowErrorCode ErrorCode { get; init; }
    public required string SafeMessage { get; init; }
}

public sealed class EFaturaCsvParseResult
{
    public required IReadOnlyList<EFaturaCsvRow> Rows { get; init; }
    public required IReadOnlyList<EFaturaCsvRowFailure> Failures { get; init; }
}

public static class EFaturaCsvParser
{
    public const int MaxRows = 20_000;

    public const int MaxFieldLength = 10_000;

    public const int MaxColumns = 64;

    /// <summary>
    /// Requires a seekable stream, because it reads Length and rewinds Position to 0. The caller's
    /// stream stays open because the StreamReader is created with leaveOpen.
    /// </summary>
    public static EFaturaCsvParseResult Parse(Stream content, CancellationToken ct)
    {
        if (content.Length == 0)
        {
            throw new EFaturaCsvFileException(
                EFaturaCsvFileErrorCode.EmptyFile,
                "O ficheiro enviado está vazio.");
        }

        content.Position = 0;

        const char delimiter = ';';

        // A byte order mark, if present, decides the encoding; otherwise the bytes are decoded as
        // UTF-8.
        using var reader = new StreamReader(
            content,
            encoding: new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            detectEncodingFromByteOrderMarks: true,
            bufferSize: -1,
            leaveOpen: true);

        // Null MissingFieldFound and BadDataFound callbacks, with column-count detection off, keep
        // CsvHelper from raising on ragged or malformed records, so the loop below can record them
        // as row failures. TrimOptions.None keeps raw values so the length limit is measured
        // before trimming.
        var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            Delimiter = delimiter.ToString(),
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.None,
            DetectColumnCountChanges = false,
        };

        using var csv = new CsvReader(reader, config, leaveOpen: false);

        string[] rawHeaders;
        try
        {
            if (!csv.Read())
            {
                throw new EFaturaCsvFileException(
                    EFaturaCsvFileErrorCode.MissingHeader,
                    "O ficheiro não contém um cabeçalho.");
            }

            csv.ReadHeader();
            rawHeaders = csv.HeaderRecord
                ?? throw new EFaturaCsvFileException(
                    EFaturaCsvFileErrorCode.MissingHeader,
                    "O ficheiro não contém um cabeçalho.");
        }
        catch (CsvHelperException)
        {
            // Any CsvHelper failure while reading the header is reported as InvalidEncoding.
            throw new EFaturaCsvFileException(
                EFaturaCsvFileErrorCode.InvalidEncoding,
                "Não foi possível interpretar o ficheiro como CSV válido.");
        }

        if (rawHeaders.Length > MaxColumns)
        {
            throw new EFaturaCsvFileException(
                EFaturaCsvFileErrorCode.MissingHeader,
                $"O ficheiro excede o número máximo de colunas ({MaxColumns}).");
        }

        // Index c of headers matches index c of rawHeaders, which the cell loop relies on to key
        // values.
        var headers = rawHeaders.Select(NormalizeHeader).ToArray();

        foreach (var required in EFaturaCsvHeaders.Required)
        {
            if (!headers.Contains(required, StringComparer.Ordinal))
            {
                throw new EFaturaCsvFileException(
                    EFaturaCsvFileErrorCode.MissingHeader,
                    $"O ficheiro não contém a coluna obrigatória \"{required}\".");
            }
        }

        var rows = new List<EFaturaCsvRow>();
        var rowFailures = new List<EFaturaCsvRowFailure>();
        int dataRow = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            bool more;
            try
            {
                more = csv.Read();
            }
            catch (CsvHelperException)
            {
                throw new EFaturaCsvFileException(
                    EFaturaCsvFileErrorCode.InvalidEncoding,
                    "Não foi possível interpretar o ficheiro como CSV válido.");
            }

            if (!more)
                break;

            dataRow++;

            // Every data record counts toward the limit, including those that become row failures;
            // record 20,001 aborts the whole file and discards rows already parsed.
            if (dataRow > MaxRows)
            {
                throw new EFaturaCsvFileException(
                    EFaturaCsvFileErrorCode.TooManyRows,
                    $"O ficheiro excede o número máximo de linhas ({MaxRows}).");
            }

            int fieldCount = csv.Parser.Count;
            // Comparing with the header count also catches short records, which MissingFieldFound
            // = null would otherwise let through.
            if (fieldCount != rawHeaders.Length)
            {
                rowFailures.Add(new EFaturaCsvRowFailure
                {
                    RowNumber = dataRow,
                    ErrorCode = EFaturaCsvRowErrorCode.ColumnCountMismatch,
                    SafeMessage = $"Número de colunas inesperado (esperado {rawHeaders.Length}, encontrado {fieldCount}).",
                });
                continue;
            }

            var cells = new Dictionary<string, string>(StringComparer.Ordinal);
            bool tooLarge = false;
            // A single oversize field rejects the whole row, and the cells gathered so far are
            // dropped.
            for (int c = 0; c < rawHeaders.Length; c++)
            {
                var raw = csv.GetField(c) ?? string.Empty;
                if (raw.Length > MaxFieldLength)
                {
                    tooLarge = true;
                    break;
                }

                cells[headers[c]] = raw.Trim();
            }

            if (tooLarge)
            {
                rowFailures.Add(new EFaturaCsvRowFailure
                {
                    RowNumber = dataRow,
                    ErrorCode = EFaturaCsvRowErrorCode.FieldTooLarge,
                    SafeMessage = $"Um dos campos excede o tamanho máximo permitido ({MaxFieldLength} caracteres).",
                });
                continue;
            }

            // RawJson is a JSON object of the same normalized-header-to-trimmed-value pairs as
            // Cells.
            rows.Add(new EFaturaCsvRow
            {
                RowNumber = dataRow,
                Cells = cells,
                RawJson = JsonSerializer.Serialize(cells),
            });
        }

        return new EFaturaCsvParseResult
        {
            Rows = rows,
            Failures = rowFailures,
        };
    }

    /// <summary>
    /// Trims the header and collapses each run of whitespace into one space. For example, Data
    /// followed by a tab and two spaces and then Emissão becomes "Data Emissão", so exported
    /// headers with irregular spacing still match the constants.
    /// </summary>
    internal static string NormalizeHeader(string header)
    {
        var trimmed = header.Trim();
        var sb = new System.Text.StringBuilder(trimmed.Length);
        bool lastWasSpace = false;
        foreach (var ch in trimmed)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace)
                    sb.Append(' ');
                lastWasSpace = true;
            }
            else
            {
                sb.Append(ch);
                lastWasSpace = false;
            }
        }

        return sb.ToString();
    }

}
