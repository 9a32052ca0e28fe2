/*
 * Checks the e-Fatura CSV path in two stages. First, EFaturaCsvParser turns a UTF-8 byte stream
 * into rows keyed by header name, plus a list of row failures. Second, EFaturaRowNormalizer turns
 * one parsed row into a typed record with split issuer, document and money fields. A file without
 * the full header fails as a whole with an EFaturaCsvFileException, while a bad row is collected
 * and the other rows are still returned.
 */
using System.Text;
using PririVel.Application.EFatura;
using PririVel.Common.EFatura;
using PririVel.Domain.EFatura;

namespace PririVel.Tests.Bank;

public class EFaturaCsvTests
{
    /// <summary>
    /// The eleven semicolon-separated column names the parser requires. Row cells are looked up by
    /// these names, and a row whose cell count differs from eleven is reported as a failure.
    /// </summary>
    private const string Header =
        "Setor;Emitente;Nº Fatura / ATCUD;Tipo;Data Emissão;Total;IVA;Base Tributável;Situação;Comunicação Emitente;Comunicação Adquirente";

    /// <summary>
    /// The text is encoded as UTF-8, so header names with non-ASCII characters such as Nº and
    /// Emissão reach the parser intact.
    /// </summary>
    private static EFaturaCsvParseResult Parse(string text)
        => EFaturaCsvParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(text)), CancellationToken.None);

    [Fact]
    public void Parse_keeps_good_rows_and_reports_rows_with_the_wrong_column_count()
    {
        var result = Parse(Header + "\nGeral;123456789 - Loja Lda;FT 1 / ABC-1;Fatura;2024-01-05;1.234,50 €;230,00 €;1.004,50 €;Registado;X;\nonly;three;cells\n");

        var row = Assert.Single(result.Rows);
        Assert.Equal("123456789 - Loja Lda", row.Cells["Emitente"]);
        var failure = Assert.Single(result.Failures);
        // The three-cell row is the second line after the header, so RowNumber 2 shows that rows
        // are numbered from the first data line.
        Assert.Equal(2, failure.RowNumber);
        Assert.Equal(EFaturaCsvRowErrorCode.ColumnCountMismatch, failure.ErrorCode);
    }

    /// <summary>
    /// An empty stream and a header with only two of the required columns are both fatal for the
    /// whole file, and each has its own error code.
    /// </summary>
    [Theory]
    [InlineData("", EFaturaCsvFileErrorCode.EmptyFile)]
    [InlineData("Setor;Emitente\nx;y\n", EFaturaCsvFileErrorCode.MissingHeader)]
    public void Parse_rejects_files_without_the_required_header(string text, EFaturaCsvFileErrorCode expected)
    {
        var ex = Assert.Throws<EFaturaCsvFileException>(() => Parse(text));
        Assert.Equal(expected, ex.ErrorCode);
    }

    [Fact]
    public void Normalize_splits_issuer_nif_document_atcud_and_pt_money()
    {
        // The document cell holds two " / " separators. The last segment becomes the ATCUD and
        // everything before it stays as the document number.
        var csv = Parse(Header + "\nGeral;123456789 - Loja Lda;FT 1 / X / ABC-1;Fatura;2024-01-05;1.234,50 €;230,00 €;1.004,50 €;Registado;X;\n");

        var row = EFaturaRowNormalizer.Normalize(csv.Rows[0], Guid.NewGuid(), "t1");

        Assert.Equal(EFaturaRowParseStatus.accepted, row.ParseStatus);
        Assert.Equal("123456789", row.IssuerNif);
        Assert.Equal("Loja Lda", row.IssuerName);
        Assert.Equal("FT 1 / X", row.DocumentNumberNormalized);
        Assert.Equal("ABC-1", row.Atcud);
        Assert.Equal(new DateOnly(2024, 1, 5), row.IssueDate);
        // Portuguese money format: "." groups thousands, "," is the decimal mark and the euro sign
        // is dropped, so "1.234,50 €" becomes 1234.50.
        Assert.Equal(1234.50m, row.TotalAmount);
        // "X" in Comunicação Emitente reads as true, and the empty last cell reads as false.
        Assert.True(row.IssuerCommunication);
        Assert.False(row.BuyerCommunication);
        Assert.False(string.IsNullOrEmpty(row.Fingerprint));
    }

    [Fact]
    public void Normalize_rejects_a_row_whose_date_is_not_iso()
    {
        // The issuer cell has no "NIF - name" form, and the date is written day/month/year instead
        // of yyyy-MM-dd.
        var csv = Parse(Header + "\nGeral;Loja sem NIF;FT 2;Fatura;05/01/2024;10,00 €;2,30 €;7,70 €;Registado;;\n");

        var row = EFaturaRowNormalizer.Normalize(csv.Rows[0], Guid.NewGuid(), "t1");

        // A rejected row still keeps the fields that did parse, such as the issuer name, but it
        // gets no fingerprint.
        Assert.Equal(EFaturaRowParseStatus.rejected, row.ParseStatus);
        Assert.Equal("missing_or_unparseable_required_field", row.ErrorCode);
        Assert.Null(row.IssuerNif);
        Assert.Equal("Loja sem NIF", row.IssuerName);
        Assert.Null(row.Fingerprint);
    }
}
