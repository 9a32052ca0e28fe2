// Stands in for the AI bank statement extractor (IBankStatementExtractor, a port the host hands in).
// It reads the file's own text (plain lines, and the strings a PDF page shows with Tj, as
// Scenario.Pdf writes them): each `date;description;amount;balance` line becomes one movement of
// the extraction JSON that the statement ingestion maps (InvoiceExtractionJsonMapper's "linhas");
// a file without such lines gives no movements.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using PririVel.Abstractions.Application;

namespace PririVel.Stubs;

public sealed class BankStatementExtractorStandIn : IBankStatementExtractor
{
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy"];

    public Task<string> ExtractBankStatementJsonAsync(
        byte[] fileBytes,
        string fileName,
        string mimeType,
        CancellationToken ct,
        string tenantNif,
        string? extractionContextJson = null)
    {
        var lines = new JsonArray();
        var text = Encoding.UTF8.GetString(fileBytes);
        var shown = Regex.Matches(text, @"\(((?:\\.|[^\\)])*)\)\s*Tj")
            .Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1"));
        foreach (var line in text.Split('\n').Concat(shown))
        {
            var parts = line.Split(';').Select(p => p.Trim()).ToArray();
            if (parts.Length != 4
                || !DateTime.TryParseExact(parts[0], DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || ParseAmount(parts[2]) is not { } amount)
                continue;

            var movement = new JsonObject
            {
                ["data_movimento"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["data_valor"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["descricao"] = parts[1],
                ["total"] = amount,
                ["tipo_movimento"] = amount < 0 ? "debito" : "credito",
            };
            if (ParseAmount(parts[3]) is { } balance)
                movement["saldo_contabilistico"] = balance;
            lines.Add(movement);
        }

        var result = new JsonObject { ["linhas"] = lines };
        if (lines.Count > 0)
            result["tipo_documento"] = "extrato";
        return Task.FromResult(result.ToJsonString());
    }

    /// <summary>
    /// Reads 1234.56, 1234,56, 1.234,56 and 1,234.56: the last of '.' and ',' is the decimal mark.
    /// </summary>
    internal static decimal? ParseAmount(string text)
    {
        var s = text.Replace(" ", "").Replace("€", "");
        var mark = Math.Max(s.LastIndexOf('.'), s.LastIndexOf(','));
        if (mark >= 0)
            s = s[..mark].Replace(".", "").Replace(",", "") + "." + s[(mark + 1)..];
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }
}
