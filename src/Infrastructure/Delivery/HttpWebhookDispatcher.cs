using System.Text;
using PririVel.Abstractions.Delivery;

namespace PririVel.Infrastructure.Delivery;

/// <summary>Posts a webhook payload as JSON and answers its HTTP status with the start of the body.</summary>
public sealed class HttpWebhookDispatcher : IWebhookDispatcher
{
    private const int MaxSnippetLength = 1000;

    private readonly HttpClient _httpClient;

    public HttpWebhookDispatcher(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<(int HttpStatus, string ResponseSnippet)> PostAsync(
        string endpointUrl,
        string payload,
        IReadOnlyDictionary<string, string> headers,
        TimeSpan timeout,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpointUrl)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        foreach (var (name, value) in headers)
            request.Headers.TryAddWithoutValidation(name, value);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        using var response = await _httpClient.SendAsync(request, timeoutCts.Token);
        var body = await response.Content.ReadAsStringAsync(timeoutCts.Token);
        return ((int)response.StatusCode, body.Length <= MaxSnippetLength ? body : body[..MaxSnippetLength]);
    }
}
