using System.Text.RegularExpressions;

namespace PririVel.Infrastructure.AI;

/// <summary>The Gemini key and model the assistant calls with.</summary>
public sealed record GeminiAssistantSettings(string ApiKey, string Model)
{
    /// <summary>
    /// A Gemini model name such as "gemini-2.5-flash": it goes into the request path, so only
    /// lower-case letters, digits, dots and hyphens are accepted.
    /// </summary>
    public static bool IsValidModel(string? model) =>
        model is { Length: <= 64 } && Regex.IsMatch(model, "^gemini-[a-z0-9][a-z0-9.-]*$");
}
