/*
 * Chooses suggested follow-up prompts for an assistant answer. Nothing is suggested unless the
 * evidence is confirmed and telemetry reports neither a partial result nor missing evidence. The
 * answer kind, together with facts such as attention counts, readiness state and history counters,
 * selects an ordered candidate sequence. Prompts that need a client are then dropped when no
 * client is present, and the result is capped at MaxFollowUps. Every candidate is one of the fixed
 * static instances that are also exposed through All.
 */
using System.Collections;
using System.Globalization;
using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>
/// Picks up to three product follow-ups for a grounded answer, from the same evidence the answer
/// itself is grounded on — nothing is invented.
/// </summary>
public static class AssistantFollowUps
{
    /// <summary>Product maximum is three.</summary>
    public const int MaxFollowUps = 3;

    /// <summary>
    /// Prompts with RequiresClient false survive the client filter in For even when no client is
    /// selected.
    /// </summary>
    private static readonly AssistantFollowUp Documents = new(
        "followup-most-uploads",
        "Quem mais enviou faturas este mês?",
        RequiresClient: false);

    private static readonly AssistantFollowUp Processing = new(
        "followup-most-processing",
        "Qual cliente usa mais tokens de processamento?",
        RequiresClient: false);

    private static readonly AssistantFollowUp Requests = new(
        "followup-open-requests",
        "Quais clientes têm pedidos em aberto?",
        RequiresClient: false);

    private static readonly AssistantFollowUp Failures = new(
        "followup-failures",
        "Quais clientes têm falhas de processamento?",
        RequiresClient: false);

    // A list answer cannot itself ground a narrowed query, so the chained prompts name the list's own group.
    private static readonly AssistantFollowUp ChainRequests = new(
        "followup-chain-requests",
        "Dos clientes com pedidos em aberto, como está a preparação do mês?",
        RequiresClient: false);

    private static readonly AssistantFollowUp ChainFailures = new(
        "followup-chain-failures",
        "Dos clientes com falhas de processamento, como está a preparação do mês?",
        RequiresClient: false);

    /// <summary>
    /// From here on, each prompt needs a client, so For's final filter removes it when hasClient is
    /// false.
    /// </summary>
    private static readonly AssistantFollowUp ClientOverview = new(
        "followup-client-overview",
        "Como está este cliente?",
        RequiresClient: true);

    private static readonly AssistantFollowUp ClientWhy = new(
        "followup-client-why",
        "Por que este cliente não está pronto para este mês?",
        RequiresClient: true);

    private static readonly AssistantFollowUp ClientDocuments = new(
        "followup-client-documents",
        "Liste as faturas deste cliente do mês passado",
        RequiresClient: true);

    private static readonly AssistantFollowUp ClientEarlier = new(
        "followup-client-earlier",
        "Isto já aconteceu nos meses anteriores?",
        RequiresClient: true);

    private static readonly AssistantFollowUp HistoryFailures = new(
        "followup-history-failures",
        "As falhas de processamento deste cliente são recorrentes?",
        RequiresClient: true);

    private static readonly AssistantFollowUp HistoryReminders = new(
        "followup-history-reminders",
        "Já lembrámos este cliente dos documentos em falta?",
        RequiresClient: true);

    /// <summary>Every follow-up the assistant may suggest.</summary>
    public static IReadOnlyList<AssistantFollowUp> All { get; } =
    [
        Documents,
        Processing,
        Requests,
        Failures,
        ChainRequests,
        ChainFailures,
        ClientOverview,
        ClientWhy,
        ClientDocuments,
        ClientEarlier,
        HistoryFailures,
        HistoryReminders,
    ];

    /// <summary>
    /// The follow-ups for one answer. Empty when there is no grounded answer to build on; follow-ups
    /// that need a client are left out when there is none.
    /// </summary>
    public static IReadOnlyList<AssistantFollowUp> For(AssistantResponse answer, bool hasClient)
    {
        // The gate requires all three conditions together; for example, a confirmed answer flagged
        // PartialResult still yields an empty list.
        if (answer.EvidenceState != AssistantEvidenceState.Confirmed
            || answer.Telemetry.PartialResult
            || answer.Telemetry.NoEvidence)
        {
            return Array.Empty<AssistantFollowUp>();
        }

        // Integer returns null for a missing or unparsable fact, so noItems is true only for an
        // explicit zero. For example, item_count "0" gives noItems true, while a missing
        // item_count with client_count "4" gives false.
        var itemCount = Integer("attention.item_count");
        var clientCount = Integer("attention.client_count");
        var noItems = itemCount == 0 || clientCount == 0;
        // Readiness matches only the exact, case-sensitive string "Ready".
        var ready = answer.Facts.Any(f => f.Key == "readiness.state" && f.Value == "Ready");

        // The first matching arm wins, and a failed guard falls through to the empty default. For
        // example, ProcessingFailures with hasClient true returns no follow-ups.
        var ordered = answer.AnswerKind switch
        {
            AssistantAnswerKind.DocumentActivity => new[] { Processing, Requests },
            AssistantAnswerKind.ProcessingUsage => new[] { Documents, Requests },
            AssistantAnswerKind.UserActivity => new[] { Documents, Processing },

            AssistantAnswerKind.PortfolioAttention when !noItems => new[] { ChainRequests, Failures },
            AssistantAnswerKind.OutstandingDocumentRequests when !hasClient && !noItems => new[] { ChainRequests, Failures },
            AssistantAnswerKind.ProcessingFailures when !hasClient && !noItems => new[] { ChainFailures, Requests },

            AssistantAnswerKind.BusinessAttention when hasClient && !noItems => new[] { ClientWhy, ClientDocuments },
            AssistantAnswerKind.BusinessReadiness when hasClient && !ready => new[] { ClientWhy, ClientDocuments },
            AssistantAnswerKind.ClientInvestigation when hasClient => new[] { ClientDocuments, ClientEarlier },

            AssistantAnswerKind.ClientHistory when hasClient => HistoryFollowUps(answer),

            _ => Array.Empty<AssistantFollowUp>(),
        };

        // The client filter applies to every arm, and Take caps the list even though each arm here
        // supplies at most two prompts.
        return ordered
            .Where(f => hasClient || !f.RequiresClient)
            .Take(MaxFollowUps)
            .ToList();

        // When keys are duplicated, the first fact with that key is used. Invariant-culture
        // integer parsing accepts " 7 " as 7 and "-2" as -2, but "1.5" or "1,000" give null.
        int? Integer(string key)
        {
            var fact = answer.Facts.FirstOrDefault(f => f.Key == key);
            return fact is not null
                && int.TryParse(fact.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n
                : null;
        }
    }

    /// <summary>
    /// This is a lazy iterator, and when both prompts apply the failures prompt comes before the
    /// reminders prompt.
    /// </summary>
    private static IEnumerable<AssistantFollowUp> HistoryFollowUps(AssistantResponse answer)
    {
        // This is a string comparison, not a numeric one, so "00" or any non-numeric value counts
        // as open.
        var openNow = answer.Facts.Any(f => f.Key == "history.requests_open_now" && f.Value != "0");

        if (Any(answer, "history.processing_failures."))
        {
            yield return HistoryFailures;
        }

        // Reminders are suggested only while something is open and no reminder-count fact carries
        // a value other than "0".
        if (openNow && !answer.Facts.Any(f => f.Key == "history.requests_open_with_reminder" && f.Value != "0"))
        {
            yield return HistoryReminders;
        }
    }

    /// <summary>
    /// The prefix is matched ordinally, and a fact counts only if its value parses as an integer
    /// above zero. For example, a value of "3" matches, while "0", "-1" or "abc" do not.
    /// </summary>
    private static bool Any(AssistantResponse answer, string prefix)
        => answer.Facts.Any(f => f.Key.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(f.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && n > 0);
}
