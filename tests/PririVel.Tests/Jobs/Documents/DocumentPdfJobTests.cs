/*
 * Uploads two PNG images and one PDF to a new company, then follows the delivery PDF through each
 * stage. Access is checked before any conversion, then a background batch builds PDFs, then
 * DocumentPdfService resolves one at a time on demand, and finally a reprocess of the original PDF
 * is run. The order matters: the first access checks run before the batch, so the images cannot be
 * ready yet. The image uploaded after the batch can only become ready through on-demand
 * conversion.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Invoices;
using PririVel.Domain.Invoices;
using PririVel.Tests.App;
using PririVel.Tests.Database;
using PririVel.Tests.Documents;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// An uploaded image gets its delivery PDF from the background batch or on demand, the PDF
/// verifies, and access serves it (or the original PDF) only once it is there.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class DocumentPdfJobTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task ImagesGetAVerifiedDeliveryPdfThatAccessServesOnceReady()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        // The two images have their dimensions swapped, so the converter gets two differently
        // shaped inputs.
        var scanned = Guid.Parse((await scenario.UploadFileAsync(tenantId, userId, ImageToPdfConverterTests.Png(40, 30), "recibo.png", "image/png")).DocumentId!);
        var photo = Guid.Parse((await scenario.UploadFileAsync(tenantId, userId, ImageToPdfConverterTests.Png(30, 40), "talao.png", "image/png")).DocumentId!);
        var original = Guid.Parse((await scenario.UploadAsync(tenantId, userId, Scenario.Pdf("Fatura"))).DocumentId!);

        Task<DocumentPdfAccess> Open(Guid id) => scenario.WithAsync(sp => sp.GetRequiredService<DocumentPdfAccessService>().OpenAsync(tenantId, id, Ct));
        // Before the batch has run, an image's access reports NotReady with reason pending. An
        // unknown id reports Unavailable with source_missing.
        Assert.Equal(new DocumentPdfAccess(DocumentPdfAccessStatus.NotReady, "pending"), await Open(scanned));
        Assert.Equal(new DocumentPdfAccess(DocumentPdfAccessStatus.Unavailable, "source_missing"), await Open(Guid.NewGuid()));
        // An uploaded PDF needs no conversion, so access serves its original bytes at once. The
        // await using block disposes the stream after reading.
        await using (var pdf = (await Open(original)).Content)
            Assert.Equal(Scenario.Pdf("Fatura"), await ReadAsync(pdf!));

        var batch = await scenario.WithAsync(sp => sp.GetRequiredService<DeliveryPdfMaterializationService>().ProcessBatchAsync(100, 5, 10, Ct));
        // This is a lower bound rather than an exact count, because the batch has no tenant
        // argument. At least the two images uploaded here must become ready.
        Assert.True(batch.Ready >= 2);
        var served = await Open(scanned);
        Assert.True(served.IsDerived);
        await using (served.Content)
            Assert.True(app.Host.Services.GetRequiredService<IPdfArtifactVerifier>().Verify(await ReadAsync(served.Content!), 1 << 20).IsValid);

        // On demand: the resolver serves the ready PDF of the second image, and converts a fresh one.
        var fresh = Guid.Parse((await scenario.UploadFileAsync(tenantId, userId, ImageToPdfConverterTests.Png(20, 20), "novo.png", "image/png")).DocumentId!);
        var resolutions = await scenario.WithAsync(async sp =>
        {
            var pdfs = sp.GetRequiredService<DocumentPdfService>();
            // LoadAsync returns sources keyed by document id, so both images resolve from a single
            // load.
            var sources = await pdfs.LoadAsync(tenantId, [photo, fresh], Ct);
            return (await pdfs.ResolveAsync(sources[photo], Ct), await pdfs.ResolveAsync(sources[fresh], Ct));
        });
        // The batch already converted photo, so it resolves to its existing delivery PDF. The
        // fresh image came after the batch and is converted on the spot.
        Assert.Equal((DocumentPdfResolutionStatus.Ready, "existing_delivery_pdf"), (resolutions.Item1.Status, resolutions.Item1.SourceKind));
        Assert.Equal((DocumentPdfResolutionStatus.Ready, "converted_image"), (resolutions.Item2.Status, resolutions.Item2.SourceKind));
        // The converted file is read from disk under the files root and must begin with the %PDF-
        // header.
        Assert.True(File.ReadAllBytes(Path.Combine(app.FilesRoot, resolutions.Item2.RelativePath!)).AsSpan().StartsWith("%PDF-"u8));
        // After the on-demand conversion, access serves the fresh image's PDF as derived without
        // another batch run.
        Assert.True((await Open(fresh)).IsDerived);

        // A reprocessed PDF upload has no delivery PDF to rebuild: the batch leaves it as it was, with none.
        await scenario.WithAsync(async sp =>
        {
            await sp.GetRequiredService<InvoiceReprocessPolicy>().RegisterReprocessAsync(original, Ct);
            return 0;
        });
        await scenario.WithAsync(sp => sp.GetRequiredService<DeliveryPdfMaterializationService>().ProcessBatchAsync(100, 5, 10, Ct));
        // After the reprocess and another batch, the original PDF's delivery PDF status is still
        // null.
        Assert.Null(await scenario.WithAsync(async sp =>
            (await sp.GetRequiredService<IDeliveryPdfRepository>().ListPdfSourcesAsync(tenantId, [original], Ct)).Single().DeliveryPdfStatus));
    }

    /// <summary>
    /// Copies the whole stream into memory so its bytes can be compared or verified.
    /// </summary>
    private static async Task<byte[]> ReadAsync(Stream stream)
    {
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return copy.ToArray();
    }
}
