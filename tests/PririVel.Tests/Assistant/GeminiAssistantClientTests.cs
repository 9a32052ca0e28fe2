/*
 * Tests the Gemini client against a fake HTTP handler that records the request, parses its JSON
 * body and answers with a fixed status and body. The checks cover the URL built from the base
 * address and the model, and the API key header. They also cover the schema placed in
 * generationConfig and how reply text parts and token counts are read. Finally they check which
 * exception a refused or empty reply raises and which model names are accepted.
 */
using System.Net;
using System.Text.Json.Nodes;
using PririVel.Infrastructure.AI;

namespace PririVel.Tests.Assistant;

public class GeminiAssistantClientTests
{
    private sealed class Handler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }
        public JsonNode? Sent { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request;
            // Sent holds the parsed body so the tests can inspect fields of the JSON the client
            // posted.
            Sent = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    private static GeminiAssistantClient Client(Handler handler) =>
        new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:5080/") },
            new GeminiAssistantSettings("key-1", "gemini-2.5-flash"));

    [Fact]
    public async Task Posts_a_schema_call_to_the_configured_address_and_reads_the_reply()
    {
        // The reply text is split over two parts, "{\"status\":" and "\"resolved\"}". The expected
        // Text shows the client joins them in order into one JSON string. promptTokenCount 12 and
        // candidatesTokenCount 3 become InputTokens and OutputTokens.
        var handler = new Handler(HttpStatusCode.OK,
            """{"candidates":[{"content":{"parts":[{"text":"{\"status\":"},{"text":"\"resolved\"}"}]}}],"usageMetadata":{"promptTokenCount":12,"candidatesTokenCount":3}}""");

        var result = await Client(handler).GenerateJsonAsync("system", "user", new JsonObject { ["type"] = "OBJECT" }, 64, CancellationToken.None);

        // The request path is v1beta/models/{model}:generateContent, appended to the base address.
        Assert.Equal("http://127.0.0.1:5080/v1beta/models/gemini-2.5-flash:generateContent", handler.Request!.RequestUri!.ToString());
        Assert.Equal("key-1", handler.Request.Headers.GetValues("x-goog-api-key").Single());
        Assert.Equal("OBJECT", handler.Sent!["generationConfig"]!["responseSchema"]!["type"]!.ToString());
        Assert.Equal(("""{"status":"resolved"}""", 12, 3), (result.Text, result.InputTokens, result.OutputTokens));
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"error":{"code":403}}""", typeof(HttpRequestException))]
    [InlineData(HttpStatusCode.OK, """{"candidates":[]}""", typeof(InvalidOperationException))]
    public async Task A_refused_or_empty_reply_throws(HttpStatusCode status, string body, Type expected)
    {
        var call = () => Client(new Handler(status, body)).GenerateJsonAsync("s", "u", new JsonObject(), 64, CancellationToken.None);

        Assert.IsType(expected, await Record.ExceptionAsync(call));
    }

    /// <summary>
    /// The model name goes into the request path, so the form with slashes and dots is refused, as
    /// are non-Gemini names and null. Versioned names with a numeric suffix pass.
    /// </summary>
    [Theory]
    [InlineData("gemini-2.5-flash", true)]
    [InlineData("gemini-2.0-flash-001", true)]
    [InlineData("gemini-2.5-flash/../../x", false)]
    [InlineData("gpt-4o", false)]
    [InlineData(null, false)]
    public void Only_gemini_model_names_safe_for_the_path_are_valid(string? model, bool valid) =>
        Assert.Equal(valid, GeminiAssistantSettings.IsValidModel(model));
}
