using System.Text;
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.EFatura;
using PririVel.Application.Invoices;
using PririVel.Domain.Invoices;
using PririVel.Domain.Tenancy;

namespace PririVel.Tests.App;

public sealed partial class Scenario
{
    /// <summary>
    /// An e-Fatura CSV in the portal's format (semicolon-separated, with the headers of
    /// EFaturaCsvHeaders); each row is (issuer "NIF - name", "number / ATCUD", yyyy-MM-dd, total, VAT).
    /// </summary>
    public static byte[] EFaturaCsv(params (string Issuer, string Document, string Date, decimal Total, decimal Vat)[] rows)
    {
        static string Money(decimal value) => value.ToString("#,##0.00", new System.Globalization.CultureInfo("pt-PT")) + " €";
        var csv = new StringBuilder("Setor;Emitente;Nº Fatura / ATCUD;Tipo;Data Emissão;Total;IVA;Base Tributável;Situação;Comunicação Emitente;Comunicação Adquirente\n");
        foreach (var (issuer, document, date, total, vat) in rows)
            csv.Append($"Outros;{issuer};{document};Fatura;{date};{Money(total)};{Money(vat)};{Money(total - vat)};Registado;X;\n");
        return Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>Imports an e-Fatura CSV for a tenant through the import job.</summary>
    public Task<EFaturaImportOutcome> ImportEFaturaAsync(string tenantId, string userId, byte[] csv, string fileName = "efatura.csv") => WithAsync(sp =>
        sp.GetRequiredService<EFaturaImportService>().ImportAsync(new EFaturaImportRequest
        {
            TenantId = tenantId,
            UserId = userId,
            OriginalFileName = fileName,
            DeclaredContentType = "text/csv",
            Content = new MemoryStream(csv),
        }, CancellationToken.None));

    /// <summary>
    /// An invoice uploaded for a tenant and processed from its stored copy (the extractor stand-in
    /// reads the label lines that the PDF's text carries); returns its id once persisted.
    /// </summary>
    public async Task<Guid> NewPersistedInvoiceAsync(string tenantId, string userId, string supplierNif, string number, string date,
        decimal total, AccountingRelationship? relationship = null)
    {
        var fileName = $"{Guid.NewGuid():N}.pdf";
        var upload = await UploadAsync(tenantId, userId, Pdf("Fatura",
            $"\ntipo_documento: fatura\nis_fatura: true\nfornecedor_nif: {supplierNif}\nnumero_fatura: {number}\ndata_emissao: {date}\ntotal: {total:0.00}\n"),
            fileName, relationship);
        Assert.True(upload.Status == InvoiceUploadIngestionStatus.Accepted, upload.RejectionReason);
        await ProcessPendingAsync(tenantId);
        var processed = await DocumentAsync(tenantId, userId, upload.DocumentId!);
        Assert.True(processed.Status == InvoiceFileStatus.persisted, processed.ErrorMessage);
        return Guid.Parse(upload.DocumentId!);
    }
}
