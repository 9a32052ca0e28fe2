// Stands in for Postmark's email API (POST /email): requires the X-Postmark-Server-Token header, and
// keeps each message it accepts as one JSON file (From, To, Subject, HtmlBody, TextBody, MessageID,
// SubmittedAt) in the messages folder, named so that the files sort in the order received.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PririVel.Stubs;

public static class PostmarkStub
{
    public static void Map(WebApplication app, string messagesFolder)
    {
        Directory.CreateDirectory(messagesFolder);

        app.MapPost("/email", async (HttpRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Headers["X-Postmark-Server-Token"]))
                return Error(StatusCodes.Status401Unauthorized, 10, "No Account or Server API tokens were supplied in the HTTP headers.");

            JsonObject? message;
            try
            {
                message = await JsonNode.ParseAsync(request.Body) as JsonObject;
            }
            catch (JsonException)
            {
                message = null;
            }
            var to = message?["To"]?.GetValue<string>();
            if (message is null || string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(message["From"]?.GetValue<string>()))
                return Error(StatusCodes.Status422UnprocessableEntity, 300, "Invalid email request: From and To are required.");

            var messageId = Guid.NewGuid().ToString();
            var submittedAt = DateTimeOffset.UtcNow;
            var kept = new JsonObject
            {
                ["From"] = message["From"]?.GetValue<string>(),
                ["To"] = to,
                ["Subject"] = message["Subject"]?.GetValue<string>(),
                ["HtmlBody"] = message["HtmlBody"]?.GetValue<string>(),
                ["TextBody"] = message["TextBody"]?.GetValue<string>(),
                ["MessageID"] = messageId,
                ["SubmittedAt"] = submittedAt.ToString("O"),
            };
            var path = Path.Combine(messagesFolder, $"{submittedAt:yyyyMMddHHmmssfffffff}-{messageId}.json");
            // Relaxed escaping keeps the HTML body readable as it was sent.
            await File.WriteAllTextAsync(path, kept.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

            return Results.Json(new Dictionary<string, object>
            {
                ["To"] = to,
                ["SubmittedAt"] = submittedAt.ToString("O"),
                ["MessageID"] = messageId,
                ["ErrorCode"] = 0,
                ["Message"] = "OK",
            });
        });
    }

    private static IResult Error(int status, int errorCode, string message) =>
        Results.Json(new Dictionary<string, object> { ["ErrorCode"] = errorCode, ["Message"] = message }, statusCode: status);
}
