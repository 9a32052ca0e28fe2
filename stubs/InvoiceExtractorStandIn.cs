// Stands in for the AI invoice extractor (IInvoiceExtractor, a port the host hands in). It reads the
// file's own text: `label: value` lines for the document type, the supplier NIF, the invoice number, the
// issue date and the totals fill the extraction JSON that InvoiceExtractionJsonMapper reads, and each
// `linha: description; quantity; unit price; total` line an item line; a file without such lines gives
// an empty object. Each call reports its usage, estimated from the text it read and the JSON it wrote.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using PririVel.Abstractions.Application;
using PririVel.Application.Invoices;
using PririVel.Domain.Metering;

namespace PririVel.Stubs;

public sealed class InvoiceExtractorStandIn : IInvoiceExtractor
{
    /// <summary>Accepted labels (lower case, accents and spaces folded to '_') and their JSON keys.</summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["fornecedor_nif"] = "fornecedor_nif", ["nif_fornecedor"] = "fornecedor_nif", ["supplier_nif"] = "fornecedor_nif",
        ["numero_fatura"] = "numero_fatura", ["fatura"] = "numero_fatura", ["invoice_number"] = "numero_fatura", ["number"] = "numero_fatura",
        ["data_emissao"] = "data_emissao", ["data_de_emissao"] = "data_emissao", ["data"] = "data_emissao", ["issue_date"] = "data_emissao", ["date"] = "data_emissao",
        ["total_liquido"] = "total_liquido", ["net_total"] = "total_liquido",
        ["iva_valor"] = "iva_valor", ["iva"] = "iva_valor", ["vat"] = "iva_valor",
        ["total"] = "total",
        ["tipo_documento"] = "tipo_documento", ["tipo_de_documento"] = "tipo_documento", ["document_type"] = "tipo_documento",
        ["is_fatura"] = "is_fatura", ["is_invoice"] = "is_fatura",
    };

    private static readonly HashSet<string> Amounts = ["total_liquido", "iva_valor", "total"];

    /// <summary>The extraction and its usage: about four characters a token, read and written.</summary>
    public async Task<InvoiceExtractionResult> ExtractInvoiceAsync(
        byte[] fileBytes,
        string fileName,
        string mimeType,
        CancellationToken ct,
        string? tenantNif)
    {
        var watch = Stopwatch.StartNew();
        var json = await ExtractInvoiceJsonAsync(fileBytes, fileName, mimeType, ct, tenantNif);
        var (input, output) = ((fileBytes.Length + 3) / 4, (json.Length + 3) / 4);
        return new InvoiceExtractionResult
        {
            ExtractedJson = json,
            Usage = new GeminiUsageSnapshot
            {
                Model = "invoice-extractor-stand-in", InputTokens = input, OutputTokens = output, TotalTokens = input + output,
                DurationMs = watch.ElapsedMilliseconds, Success = true, UsageSource = GeminiUsageSource.Estimated,
            },
        };
    }

    public Task<string> ExtractInvoiceJsonAsync(
        byte[] fileBytes,
        string fileName,
        string mimeType,
        CancellationToken ct,
        string? tenantNif)
    {
        var result = new JsonObject();
        var items = new JsonArray();
        foreach (var line in Encoding.UTF8.GetString(fileBytes).Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && Fold(line[..colon]) == "linha")
            {
                items.Add(Item(line[(colon + 1)..]));
                continue;
            }
            if (colon <= 0 || !Labels.TryGetValue(Fold(line[..colon]), out var key) || result.ContainsKey(key))
                continue;
            var value = line[(colon + 1)..].Trim();
            if (Amounts.Contains(key))
            {
                if (BankStatementExtractorStandIn.ParseAmount(value) is { } amount)
                    result[key] = amount;
            }
            else if (value.Length > 0)
            {
                result[key] = value;
            }
        }
        if (items.Count > 0)
            result["linhas"] = items;
        return Task.FromResult(result.ToJsonString());
    }

    /// <summary>An item line from `description; quantity; unit price; total`; a part left out or unreadable stays out.</summary>
    private static JsonObject Item(string text)
    {
        var parts = text.Split(';', StringSplitOptions.TrimEntries);
        var item = new JsonObject { ["descricao"] = parts[0] };
        string[] keys = ["quantidade", "preco_unit", "total"];
        for (var i = 0; i < keys.Length && i + 1 < parts.Length; i++)
        {
            if (BankStatementExtractorStandIn.ParseAmount(parts[i + 1]) is { } amount)
                item[keys[i]] = amount;
        }
        return item;
    }

    private static string Fold(string label)
    {
        var folded = new StringBuilder();
        foreach (var c in label.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            folded.Append(char.IsWhiteSpace(c) || c == '-' ? '_' : c);
        }
        return folded.ToString();
    }
}
