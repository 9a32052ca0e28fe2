namespace PririVel.Options;

/// <summary>
/// Assistant providers, bound from "Assistant:AI". Both providers default to None, the
/// deterministic preview. GeminiModel overrides Gemini:Model for the assistant; the token caps
/// bound each Gemini reply.
/// </summary>
public sealed class AssistantAiOptions
{
    public AssistantAiProvider IntentProvider { get; set; } = AssistantAiProvider.None;
    public AssistantAiProvider NarratorProvider { get; set; } = AssistantAiProvider.None;
    public string? GeminiModel { get; set; }
    public int IntentMaxOutputTokens { get; set; } = 512;
    public int NarratorMaxOutputTokens { get; set; } = 1024;
}
