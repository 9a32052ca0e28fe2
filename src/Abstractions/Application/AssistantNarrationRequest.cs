namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// A small curated rule snippet the model may cite verbatim. The host is
    /// responsible for selecting only rules relevant to the evidence pack.
    /// </summary>
    public sealed record AssistantNarrationRule(
        string Code,
        string Title,
        string Summary,
        string ValidFrom,
        string ValidTo,
        bool RequiresProfessionalJudgment);

    /// <summary>A drafted narrative produced by an assistant run.</summary>
    public sealed record AssistantNarration(
        string Text,
        int? InputTokens = null,
        int? OutputTokens = null,
        decimal? EstimatedCost = null);
}
