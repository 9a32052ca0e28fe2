namespace PririVel.Options;

/// <summary>
/// Selected assistant generation backend. <see cref="None"/> keeps the server on
/// its deterministic preview (no provider, no Google Drive knowledge scope, no
/// credentials); <see cref="Gemini"/> calls a Gemini model and fails closed.
/// </summary>
public enum AssistantAiProvider
{
    /// <summary>
    /// None is 0, so an unset or default setting selects the deterministic preview.
    /// </summary>
    None = 0,
    Gemini = 1,
}
