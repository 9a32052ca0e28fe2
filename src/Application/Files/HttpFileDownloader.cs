/*
 * Downloads one file over HTTP into memory and returns it with a name, a content type and the
 * download time. DownloadFileAsync resolves the URL, either as an absolute http/https address or
 * relative to the client's BaseAddress. It then reads the body in chunks under a size cap and
 * picks a name from the response headers, the URL path or the caller's fallback, in that order.
 */
using PririVel.Abstractions.Application;
using PririVel.Domain.Drive;

namespace PririVel.Application.Files;

/// <summary>Baixa arquivos via HTTP com limite de tamanho.</summary>
public sealed class HttpFileDownloader : IHttpFileDownloader
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The cap is checked before each chunk is written, so a body of exactly MaxBytes is accepted
    /// and one byte more throws.
    /// </summary>
    private const int MaxBytes = 15 * 1024 * 1024; // 15 MB

    public HttpFileDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // Setting Timeout here changes the injected instance for all its users. HttpClient throws
        // if Timeout is changed after its first request.
        _httpClient.Timeout = TimeSpan.FromSeconds(60);
    }

    public async Task<DriveDownloadedFile> DownloadFileAsync(
        string url,
        string fileId,
        string? fallbackName,
        CancellationToken ct)
    {
        var requestUri = BuildRequestUri(url);
        // ResponseHeadersRead returns once the headers arrive, so the body passes through the size
        // check instead of being buffered whole first.
        using var response = await _httpClient.GetAsync(
            requestUri,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        response.EnsureSuccessStatusCode();

        // A response without a Content-Type header is labelled as a PDF.
        var mime = response.Content.Headers.ContentType?.ToString() ?? "application/pdf";
        var name = GetFileName(response.Content.Headers, requestUri, fallbackName);
        var createdUtc = DateTime.UtcNow;
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            if (ms.Length + read > MaxBytes)
                throw new InvalidOperationException($"File exceeds max size of {MaxBytes} bytes.");
            ms.Write(buffer, 0, read);
        }

        return new DriveDownloadedFile(fileId, name, mime, createdUtc, ms.ToArray());
    }

    private Uri BuildRequestUri(string url)
    {
        // Only absolute http and https URIs are used as given. Any other input, including an
        // absolute URI with another scheme, is combined with BaseAddress.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri) &&
            (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps))
        {
            return absoluteUri;
        }

        if (_httpClient.BaseAddress is null)
            throw new InvalidOperationException("Relative file url without BaseAddress configured: " + url);

        return new Uri(_httpClient.BaseAddress, url);
    }

    private static string GetFileName(
        System.Net.Http.Headers.HttpContentHeaders headers,
        Uri requestUri,
        string? fallbackName)
    {
        var disposition = headers.ContentDisposition;
        // FileName* takes precedence over FileName, and quotes are trimmed only from the plain
        // FileName.
        if (!string.IsNullOrEmpty(disposition?.FileNameStar))
            return disposition!.FileNameStar!;
        if (!string.IsNullOrEmpty(disposition?.FileName))
            return disposition!.FileName!.Trim('"');

        var fromUri = Path.GetFileName(requestUri.AbsolutePath);
        if (!string.IsNullOrWhiteSpace(fromUri))
            return fromUri;

        if (!string.IsNullOrWhiteSpace(fallbackName))
            return fallbackName;

        return "document.pdf";
    }
}
