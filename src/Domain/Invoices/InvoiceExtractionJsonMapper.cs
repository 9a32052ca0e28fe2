/*
 * Turns one JSON extraction result into an InvoiceFile with its InvoiceLine list. Map parses the
 * text once and reads each field through small tolerant readers. A missing key, a wrong JSON kind
 * or an unparsable value gives null, or an empty list, instead of an error. Only a text that is
 * not valid JSON makes JsonDocument.Parse throw.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PririVel.Domain.Invoices;

public static class InvoiceExtractionJsonMapper
{
    public static InvoiceFile Map(string driveFileId, string fileName, string extractedJson)
    {
        // The JsonDocument is disposed when Map returns. Every value read from it is copied into
        // strings, decimals or dates first, so the returned objects hold no reference to it.
        using var doc    = JsonDocument.Parse(extractedJson);
        var       root   = doc.RootElement;

        var docTypeStr   = GetString(root, "tipo_documento");
        // The enum name is matched case-insensitively. A blank, missing or unknown value leaves
        // DocType null rather than failing the whole mapping.
        InvoiceDocType? docType = null;
        if (!string.IsNullOrWhiteSpace(docTypeStr) &&
            Enum.TryParse<InvoiceDocType>(docTypeStr, ignoreCase: true, out var parsed))
            docType = parsed;

        var invoice = new InvoiceFile
        {
            DriveFileId      = driveFileId,
            OriginalFileName = fileName,
            CurrentFileName  = fileName,
            ExtractedJson    = extractedJson,
            DocType          = docType,
            SupplierName     = GetString(root, "fornecedor_nome"),
            SupplierNif      = GetString(root, "fornecedor_nif"),
            CustomerName     = GetString(root, "cliente_nome"),
            CustomerNif      = GetString(root, "cliente_nif"),
            InvoiceNumber    = GetString(root, "numero_fatura"),
            Atcud            = GetString(root, "atcud"),
            IssueDate        = GetDate(root, "data_emissao"),
            PaymentDueDate   = GetDate(root, "data_limite_pagamento"),
            NetAmount        = GetDecimal(root, "total_liquido"),
            VatAmount        = GetDecimal(root, "iva_valor"),
            TotalAmount      = GetDecimal(root, "total"),
            Currency         = GetString(root, "moeda") ?? "EUR",
            IsInvoice        = GetBool(root, "is_fatura"),
            Confidence       = GetDecimal(root, "confidence"),
            Issues           = GetStringArray(root, "problemas"),
        };

        // The lines are read in a separate pass over the same root, after the header fields are
        // set.
        invoice.Lines = GetLines(root);

        return invoice;
    }

    private static List<InvoiceLine> GetLines(JsonElement root)
    {
        var lines = new List<InvoiceLine>();
        // A missing or non-array "linhas" gives an empty list, so Lines is never null after Map.
        if (!root.TryGetProperty("linhas", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return lines;

        // LineNo is 1-based and follows array order. It counts every element, so a non-object
        // element still takes a number and keeps only LineNo and RawJson, because every reader
        // returns null for it.
        int lineNo = 1;
        foreach (var lineEl in arr.EnumerateArray())
        {
            lines.Add(new InvoiceLine
            {
                LineNo       = lineNo++,
                RawJson      = lineEl.GetRawText(),
                Description  = GetString(lineEl, "descricao"),
                Quantity     = GetDecimal(lineEl, "quantidade"),
                UnitPrice    = GetDecimal(lineEl, "preco_unit"),
                VatRate      = GetDecimal(lineEl, "taxa_iva"),
                LineTotal    = GetDecimal(lineEl, "total"),
                MovDate        = GetDate(lineEl, "data_movimento"),
                AmountDate     = GetDate(lineEl, "data_valor"),
                Origin         = GetString(lineEl, "origem"),
                AccountBalance = GetDecimal(lineEl, "saldo_contabilistico"),
                MovType        = NormalizeMovType(GetString(lineEl, "tipo_movimento")),
            });
        }

        return lines;
    }

    /// <summary>
    /// Only JSON strings count here. A numeric 123 under a text key gives null, and so does a
    /// non-object element.
    /// </summary>
    private static string? GetString(JsonElement root, string prop) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    private static decimal? GetDecimal(JsonElement root, string prop)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(prop, out var el)) return null;
        // A number too large for decimal makes TryGetDecimal fail and yields null.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d)) return d;
        // Amounts given as strings are parsed with invariant rules and NumberStyles.Any, so
        // "1,234.50" becomes 1234.50.
        if (el.ValueKind == JsonValueKind.String &&
            decimal.TryParse(el.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var ds)) return ds;
        return null;
    }

    private static DateTime? GetDate(JsonElement root, string prop)
    {
        var s = GetString(root, prop);
        if (string.IsNullOrWhiteSpace(s)) return null;

        // Year-first forms come first, then day-before-month forms with dot, slash or dash. For
        // example "05/03/2024" is 5 March 2024, and "31.12.24" matches "dd.MM.yy".
        var formats = new[]
        {
            "yyyy-MM-dd",
            "yyyy/MM/dd",
            "yyyy.MM.dd",
            "dd.MM.yy",
            "dd.MM.yyyy",
            "d.MM.yy",
            "d.MM.yyyy",
            "dd/MM/yy",
            "dd/MM/yyyy",
            "d/MM/yy",
            "d/MM/yyyy",
            "dd-MM-yy",
            "dd-MM-yyyy",
            "d-MM-yy",
            "d-MM-yyyy",
        };

        if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d))
            return d.Date;

        // This second attempt uses the same formats with pt-PT culture settings. It runs only if
        // the invariant parse failed.
        if (DateTime.TryParseExact(s, formats, CultureInfo.GetCultureInfo("pt-PT"), DateTimeStyles.AllowWhiteSpaces, out d))
            return d.Date;

        return null;
    }

    /// <summary>
    /// Expects an object element, since TryGetProperty throws on any other kind. String values go
    /// through bool.TryParse, so "True" and "false" are accepted.
    /// </summary>
    private static bool? GetBool(JsonElement root, string prop)
    {
        if (!root.TryGetProperty(prop, out var el)) return null;
        if (el.ValueKind == JsonValueKind.True)  return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out var b)) return b;
        return null;
    }

    /// <summary>
    /// Keeps only non-blank string entries, so ["a", 1, "", "b"] gives ["a", "b"]. A missing or
    /// non-array property gives an empty array.
    /// </summary>
    private static IReadOnlyList<string> GetStringArray(JsonElement root, string prop)
    {
        if (!root.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var list = new List<string>();
        foreach (var el in arr.EnumerateArray())
            if (el.ValueKind == JsonValueKind.String) { var s = el.GetString(); if (!string.IsNullOrWhiteSpace(s)) list.Add(s); }
        return list;
    }

    /// <summary>
    /// Trims and compares case-insensitively, returning one of two lower-case values. " DEBITO "
    /// becomes "debito"; anything else becomes null.
    /// </summary>
    private static string? NormalizeMovType(string? movType)
    {
        if (string.IsNullOrWhiteSpace(movType)) return null;
        var s = movType.Trim();
        if (s.Equals("credito", StringComparison.OrdinalIgnoreCase)) return "credito";
        if (s.Equals("debito",  StringComparison.OrdinalIgnoreCase)) return "debito";
        return null;
    }
}
