// Stands in for Gemini's generateContent (POST /{version}/models/{model}:generateContent, key in the
// x-goog-api-key header or the key query parameter). The answer is built from the request: with a
// response schema, a JSON value of that schema whose enum choices come from the user content and the
// lines of the system instruction that name each choice; free strings are made from the user content.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PririVel.Stubs;

public static partial class GeminiStub
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/{version}/models/{model}:generateContent", async (string model, HttpRequest request) =>
        {
            // Any non-blank key passes here, in the header or the query, unlike Gemini, which
            // rejects a key it doesn't know.
            if (string.IsNullOrWhiteSpace(request.Headers["x-goog-api-key"]) && string.IsNullOrWhiteSpace(request.Query["key"]))
                return Error(StatusCodes.Status403Forbidden, "PERMISSION_DENIED", "Method doesn't allow unregistered callers.");

            JsonNode? body;
            try
            {
                body = await JsonNode.ParseAsync(request.Body);
            }
            catch (JsonException)
            {
                body = null;
            }
            if (body is not JsonObject)
                return Error(StatusCodes.Status400BadRequest, "INVALID_ARGUMENT", "Invalid JSON payload received.");

            var system = string.Join('\n', Texts(Member(body, "systemInstruction", "system_instruction")));
            var user = string.Join('\n', (Member(body, "contents") as JsonArray ?? [])
                .Where(c => (c?["role"]?.GetValue<string>() ?? "user") == "user")
                .SelectMany(Texts));
            var config = Member(body, "generationConfig", "generation_config");
            var schema = config is null ? null : Member(config, "responseSchema", "response_schema", "responseJsonSchema");

            var answer = schema is null
                ? FreeText(user)
                : new Generator(system, user).Generate(schema)?.ToJsonString() ?? "null";

            return Results.Json(new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject
                    {
                        ["parts"] = new JsonArray(new JsonObject { ["text"] = answer }),
                        ["role"] = "model",
                    },
                    ["finishReason"] = "STOP",
                    ["index"] = 0,
                }),
                ["usageMetadata"] = new JsonObject
                {
                    ["promptTokenCount"] = Tokens(system) + Tokens(user),
                    ["candidatesTokenCount"] = Tokens(answer),
                    ["totalTokenCount"] = Tokens(system) + Tokens(user) + Tokens(answer),
                },
                ["modelVersion"] = model,
            });
        });
    }

    private static JsonNode? Member(JsonNode node, params string[] names) =>
        names.Select(n => node[n]).FirstOrDefault(v => v is not null);

    private static IEnumerable<string> Texts(JsonNode? content) =>
        (content?["parts"] as JsonArray ?? []).Select(p => p?["text"]?.GetValue<string>()).OfType<string>();

    /// <summary>
    /// A rough count of one token per four characters, rounded up (10 characters give 3), not
    /// Gemini's tokenizer count.
    /// </summary>
    private static int Tokens(string text) => (text.Length + 3) / 4;

    /// <summary>
    /// Free text from the user content: its facts as "label: value" when it carries them, otherwise
    /// its question, otherwise the content itself.
    /// </summary>
    private static string FreeText(string user)
    {
        JsonNode? content = null;
        try { content = JsonNode.Parse(user); } catch (JsonException) { }
        if (content is JsonObject)
        {
            var facts = (content["facts"] as JsonArray ?? [])
                .Select(f => string.Join(": ", new[] { f?["client_alias"], f?["label"], f?["value"] }
                    .Select(v => v?.ToString()).Where(v => !string.IsNullOrWhiteSpace(v))))
                .Where(f => f.Length > 0)
                .ToList();
            if (facts.Count > 0)
                return string.Join("; ", facts);
            if (content["question"]?.ToString() is { Length: > 0 } question)
                return question;
        }
        return user;
    }

    /// <summary>Fills a schema (types in either case: OBJECT or object) from one request.</summary>
    private sealed class Generator(string system, string user)
    {
        private readonly string[] _definitions = system.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("- ")).ToArray();
        private readonly string _question = Question(user);
        // The definition line of the last enum choice: the next choices look there first.
        private string _lastDefinition = "";

        public JsonNode? Generate(JsonNode schema)
        {
            var nullable = schema["nullable"]?.GetValue<bool>() == true;
            switch (schema["type"]?.ToString().ToUpperInvariant())
            {
                case "OBJECT":
                    var result = new JsonObject();
                    foreach (var (name, propertySchema) in schema["properties"] as JsonObject ?? [])
                        result[name] = propertySchema is null ? null : Generate(propertySchema);
                    return result;
                case "ARRAY":
                    // An array always gets exactly one item when items is given, whatever the
                    // schema allows, while the model may return any number.
                    return schema["items"] is { } items ? new JsonArray(Generate(items)) : new JsonArray();
                case "STRING" when schema["enum"] is JsonArray values:
                    return Choose(values.Select(v => v!.GetValue<string>()).ToList());
                case "STRING":
                    return FreeText(user);
                case "INTEGER" or "NUMBER":
                    // Numbers are always 0 and booleans always false here (null when the schema
                    // marks them nullable), not values chosen from the request.
                    return nullable ? null : 0;
                case "BOOLEAN":
                    return nullable ? null : false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A value named word for word in the question or the last chosen definition line (the
        /// earliest there); else the value whose definition line shares most words with the
        /// question; else the first value.
        /// </summary>
        private string? Choose(List<string> values)
        {
            var named = values
                .Select(v => (Value: v, At: FirstWord(_question + "\n" + _lastDefinition, v)))
                .Where(x => x.At >= 0)
                .OrderBy(x => x.At)
                .Select(x => x.Value)
                .FirstOrDefault();
            var questionWords = Words(_question);
            var chosen = named ?? values
                .Select(v => (Value: v, Score: Definition(v) is { } line ? Words(line).Intersect(questionWords).Count() : 0))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .Select(x => x.Value)
                .FirstOrDefault() ?? values.FirstOrDefault();
            if (chosen is not null && Definition(chosen) is { } definition)
                _lastDefinition = definition;
            return chosen;
        }

        private string? Definition(string value) =>
            _definitions.FirstOrDefault(l => FirstWord(l, value) == 2);

        private static int FirstWord(string text, string word) =>
            Regex.Match(text, $@"(?<![\p{{L}}\p{{N}}_]){Regex.Escape(word)}(?![\p{{L}}\p{{N}}_])") is { Success: true } m ? m.Index : -1;

        private static HashSet<string> Words(string text) =>
            [.. WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value).Where(w => w.Length >= 4)];

        private static string Question(string user)
        {
            try
            {
                if (JsonNode.Parse(user)?["question"]?.ToString() is { } question)
                    return question;
            }
            catch (JsonException) { }
            return user;
        }
    }

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordPattern();

    private static IResult Error(int code, string status, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } },
            statusCode: code);
}
