using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using PririVel.Abstractions.Application;
using PririVel.Options;

namespace PririVel.Infrastructure.Email;

/// <summary>
/// Sends each message through Postmark's email API: one POST to {BaseAddress}/email, authenticated by
/// the server token header. A refused message throws, so the caller sees the failure.
/// </summary>
public sealed class PostmarkEmailSender : IEmailSender
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PostmarkOptions _options;

    public PostmarkEmailSender(IHttpClientFactory httpClientFactory, IOptions<PostmarkOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
    }

    public async Task SendAsync(string to, string subject, string htmlBody, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_options.ServerToken))
            throw new InvalidOperationException("Postmark:ServerToken is not configured.");
        if (string.IsNullOrWhiteSpace(_options.FromAddress))
            throw new InvalidOperationException("Postmark:FromAddress is not configured.");

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.BaseAddress.TrimEnd('/') + "/email");
        request.Headers.Add("Accept", "application/json");
        request.Headers.Add("X-Postmark-Server-Token", _options.ServerToken);
        // Postmark's field names are PascalCase, so they are given as keys rather than left to the
        // serializer's naming policy.
        request.Content = JsonContent.Create(new Dictionary<string, string>
        {
            ["From"] = _options.FromAddress,
            ["To"] = to,
            ["Subject"] = subject,
            ["HtmlBody"] = htmlBody,
        });

        var http = _httpClientFactory.CreateClient();
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"Postmark refused the message: {(int)response.StatusCode} {body}");
        }
    }
}
