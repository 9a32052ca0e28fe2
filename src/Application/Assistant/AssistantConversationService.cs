using System.Diagnostics;
using System.Text.RegularExpressions;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Domain.Assistant;
using PririVel.Domain.Tenancy;
using PririVel.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Assistant;

/// <summary>One bounded page of a conversation's messages.</summary>
public sealed record AssistantConversationView(
    AssistantConversationSummary Summary,
    IReadOnlyList<AssistantConversationMessage> Messages,
    bool HasMoreBefore);

/// <summary>
/// Server-owned conversations. Every operation re-checks that the caller
/// is still an accountant member before touching the store, so a history never
/// outlives the relationship it was stored under. Answers go through
/// <see cref="AssistantOrchestrator"/> unchanged: this layer adds no evidence, no
/// provider call and no tenant-scoped read of its own.
/// </summary>
public sealed class AssistantConversationService
{
    private static readonly Regex Whitespace = new("\\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly TimeSpan PurgeEvery = TimeSpan.FromHours(1);
    private const int PurgeBatchesPerRun = 5;
    private const int PurgeBatch = 500;

    /// <summary>When the last purge run started, in UTC ticks.</summary>
    private static long _lastPurgeTicks;

    private readonly IAssistantConversationRepository _repository;
    private readonly ITenantRepository _tenants;
    private readonly AccountingPortfolioService _portfolio;
    private readonly AssistantOrchestrator _assistant;
    private readonly AssistantConversationOptions _options;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly ILogger<AssistantConversationService>? _logger;

    public AssistantConversationService(
        IAssistantConversationRepository repository,
        ITenantRepository tenants,
        AccountingPortfolioService portfolio,
        AssistantOrchestrator assistant,
        IOptions<AssistantConversationOptions> options,
        Func<DateTimeOffset>? utcNow = null,
        ILogger<AssistantConversationService>? logger = null)
    {
        _repository = repository;
        _tenants = tenants;
        _portfolio = portfolio;
        _assistant = assistant;
        _options = options.Value;
        // Validation runs once, when the service is built, so bad options fail at startup rather
        // than on the first ask.
        _options.Validate();
        // The clock can be injected. Every timestamp and the purge interval below use it.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logger = logger;
    }

    /// <summary>Bounds, exposed so callers can hand them to the client.</summary>
    public AssistantConversationOptions Options => _options;

    /// <summary>
    /// Resolves an ask to a durable exchange. The user turn is
    /// stored (pending) before the provider runs; the answer can be interrupted,
    /// retried or on a second device without orphaning the conversation.
    /// </summary>
    public async Task<AssistantConversationAnswer> AskAsync(
        string accountingTenantId,
        string actorUserId,
        AssistantConversationAsk ask,
        CancellationToken ct)
    {
        await RequireMemberAsync(accountingTenantId, actorUserId, ct);

        // A null question becomes empty. The orchestrator's validation below decides whether that
        // is acceptable.
        var question = (ask.Question ?? "").Trim();
        if (ask.ConversationId == Guid.Empty || ask.ClientMessageId == Guid.Empty)
            throw new ArgumentException("A conversa e a mensagem têm de ter identificador.", nameof(ask));

        // Reject a planted over-length question before anything is stored or paid —
        // the cap is the orchestrator's, checked at the front door.
        _assistant.ValidateRequest(new AssistantRequest(question, ask.ClientTenantId, ask.Year, ask.Month, null));

        // A blank client id is treated as null, so it matches a conversation opened without a
        // client under the ordinal comparison below.
        var clientTenantId = string.IsNullOrWhiteSpace(ask.ClientTenantId) ? null : ask.ClientTenantId;
        var conversation = await _repository.GetAsync(accountingTenantId, actorUserId, ask.ConversationId, ct);
        if (conversation is null)
        {
            // The client is checked before anything is stored, so a conversation is never created
            // pinned to a client the caller cannot see.
            if (clientTenantId is not null)
                await RequireClientAsync(accountingTenantId, clientTenantId, actorUserId, ct);
            var now = _utcNow();
            conversation = await _repository.CreateIfAbsentAsync(new AssistantConversation(
                ask.ConversationId, accountingTenantId, clientTenantId, actorUserId,
                TitleFrom(question), now, now, now, 0), ct)
                ?? throw Deny(AssistantConversationDenial.NotAvailable);
            AssistantMetrics.ConversationCreated.Add(1);
        }
        else
        {
            // The conversation is bound to the context it was opened under.
            if (!string.Equals(conversation.ClientTenantId, clientTenantId, StringComparison.Ordinal))
                throw Deny(AssistantConversationDenial.ContextChanged);
            if (conversation.ClientTenantId is not null)
                await RequireClientAsync(accountingTenantId, conversation.ClientTenantId, actorUserId, ct);
        }

        // Appending is keyed by the client message id. A repeat of the same id comes back with
        // Created false and, once answered, with its stored reply. That is why the metric below
        // counts only new rows.
        var (append, appendFailure) = await _repository.AppendUserMessageAsync(
            conversation.Id, ask.ClientMessageId, question, _utcNow(), _options.MaxMessagesPerConversation, ct);
        if (append is null)
            throw appendFailure == AssistantAppendFailure.ConversationFull
                ? Deny(AssistantConversationDenial.ConversationFull)
                : Deny(AssistantConversationDenial.NotAvailable);
        if (append.Created)
            AssistantMetrics.MessageCreated.Add(1, new KeyValuePair<string, object?>("role", "user"));

        var replay = append.Reply;
        if (replay is not null)
        {
            // A settled answer to the same message — retrying after a dropped
            // connection re-reads it, it does not call the provider again.
            await EnsureReadableAsync(accountingTenantId, actorUserId, replay, ct);
            // The true flag marks a replay. No fresh orchestrator response exists for it, so that
            // slot is null.
            return new AssistantConversationAnswer(conversation, append.Message, replay, null, true);
        }

        // Only turns this tenant can still read go back to the provider, and never
        // the answer being produced for this message.
        var history = await BuildHistoryAsync(accountingTenantId, actorUserId, conversation.Id, append.Message.SequenceNo, ct);
        var response = await _assistant.AnswerAsync(
            accountingTenantId, actorUserId, new AssistantRequest(question, clientTenantId, ask.Year, ask.Month, history), ct);

        // The refs the answer actually cited — the same ids the
        // orchestrator re-reads, never a model-supplied id the read loop did not use.
        var refs = ClientRefsOf(response);
        var (reply, created) = await _repository.AppendAssistantMessageAsync(
            conversation.Id, append.Message.Id, Truncate(response.AnswerText, _options.MaxStoredMessageCharacters),
            response.AnswerKind.ToString(), response.EvidenceState.ToString(), refs, _utcNow(), ct);
        if (created)
            AssistantMetrics.MessageCreated.Add(1, new KeyValuePair<string, object?>("role", "assistant"));

        return new AssistantConversationAnswer(conversation, append.Message, reply, response, false);
    }

    private async Task<IReadOnlyList<AssistantTurn>> BuildHistoryAsync(
        string accountingTenantId, string actorUserId, Guid conversationId, int currentSequenceNo, CancellationToken ct)
    {
        var bound = _options.MaxHistoryTurns;
        // A bound of zero turns history off. The repository is not read at all, and zero turns are
        // recorded.
        if (bound == 0)
        {
            AssistantMetrics.HistoryTurnsUsed.Record(0);
            return [];
        }

        var recent = await _repository.ListMessagesAsync(conversationId, currentSequenceNo, bound, ct);
        // Grounding authority is the caller's portfolio *now*, not whatever was
        // cited when the transcript turn was written.
        var authorized = recent.Any(m => m.ClientRefs.Count > 0)
            ? await AuthorizedClientIdsAsync(accountingTenantId, actorUserId, ct)
            : null;

        var cap = _assistant.Budgets.MaxInputCharacters;
        var turns = new List<AssistantTurn>(recent.Count);
        // This is true when earlier messages exist that the window did not fetch. For example,
        // with a current sequence number of 12 and 6 rows returned, 11 > 6 sets it. Turns withheld
        // below do not change this value.
        var cut = currentSequenceNo - 1 > recent.Count; // the window fell short of the start

        foreach (var message in recent)
        {
            // No content, no grounding evidence, no authorized client ref:
            // a turn with nothing the caller may see is withheld, never redacted-and-kept.
            if (authorized is not null && message.ClientRefs.Any(id => !authorized.Contains(id)))
                continue;

            // The caps below the front door are character, not token.
            var content = message.Content;
            if (content.Length > cap)
            {
                // A turn over the input cap is clipped rather than dropped, and the clip counts as
                // truncation.
                content = content[..cap];
                cut = true;
            }
            turns.Add(new AssistantTurn(message.Role == AssistantMessageRole.User ? AssistantTurnRole.User : AssistantTurnRole.Assistant, content));
        }

        AssistantMetrics.HistoryTurnsUsed.Record(turns.Count);
        if (cut) AssistantMetrics.HistoryTruncated.Add(1);
        return turns;
    }

    /// <summary>Owned summaries, most recent first, pinned client names.</summary>
    public async Task<AssistantConversationPage> ListAsync(
        string accountingTenantId,
        string actorUserId,
        DateTimeOffset? beforeLastMessageUtc,
        Guid? beforeId,
        int? limit,
        CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        await RequireMemberAsync(accountingTenantId, actorUserId, ct);

        // The requested limit can only shrink a page. Zero or negative values become 1, and
        // anything above the configured size becomes that size.
        var take = Math.Clamp(limit ?? _options.ConversationsPageSize, 1, _options.ConversationsPageSize);

        // One portfolio read authorizes and names every section, so the list and
        // the client page agree about who a section is for. A client the
        // portfolio no longer carries renders with no name.
        var clients = await ActiveClientsAsync(accountingTenantId, actorUserId, ct);

        // take + 1 rows are requested so that the extra row alone signals another page.
        var rows = await _repository.ListAsync(
            accountingTenantId, actorUserId, clients.Keys,
            beforeLastMessageUtc, beforeId, take + 1, ct);

        var items = rows.Take(take).Select(c => new AssistantConversationSummary(
            c,
            c.ClientTenantId is null ? null : clients.GetValueOrDefault(c.ClientTenantId))).ToList();

        // Retention rides on listings: the bounded list above is
        // already read when the purge runs.
        await PurgeIfDueAsync(ct);

        AssistantMetrics.ConversationLoadLatencyMs.Record(
            clock.ElapsedMilliseconds, new KeyValuePair<string, object?>("operation", "list"));
        return new AssistantConversationPage(items, rows.Count > take);
    }

    /// <summary>A bounded load, not a projection of every message.</summary>
    public async Task<AssistantConversationView> GetAsync(
        string accountingTenantId,
        string actorUserId,
        Guid conversationId,
        int? beforeSequenceNo,
        int? limit,
        CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        await RequireMemberAsync(accountingTenantId, actorUserId, ct);

        var conversation = await _repository.GetAsync(accountingTenantId, actorUserId, conversationId, ct)
            ?? throw Deny(AssistantConversationDenial.NotAvailable);

        // A pinned conversation is readable only while its client is still an
        // Active relationship the caller can see.
        string? clientName = null;
        if (conversation.ClientTenantId is not null)
            clientName = (await RequireClientAsync(accountingTenantId, conversation.ClientTenantId, actorUserId, ct)).Name;

        // Clamped the same way as listings: between 1 and the configured message page size.
        var take = Math.Clamp(limit ?? _options.MessagesPageSize, 1, _options.MessagesPageSize);
        var rows = await _repository.ListMessagesAsync(conversation.Id, beforeSequenceNo, take + 1, ct);
        // One extra row is fetched only to tell whether older messages remain. When it arrives,
        // the first row is skipped. For example, a take of 20 with 21 rows keeps the last 20. This
        // assumes the repository returns rows in ascending sequence order.
        var page = rows.Count > take ? rows.Skip(rows.Count - take).ToList() : rows.ToList();

        // A refs-free page has no authorized-client set to build at all.
        var authorized = page.Any(m => m.ClientRefs.Count > 0)
            ? await AuthorizedClientIdsAsync(accountingTenantId, actorUserId, ct)
            : null;

        var messages = page.Select(m =>
        {
            // Stored content outlives the grounding evidence behind it, so each
            // message is re-checked against the caller's portfolio *now*: a cited
            // client that is gone redacts the turn rather than replaying it (the
            // same release-authorization principle).
            var redacted = authorized is not null && m.ClientRefs.Any(id => !authorized.Contains(id));
            return new AssistantConversationMessage(
                m.Id, m.SequenceNo, m.Role, redacted ? null : m.Content, m.CreatedUtc,
                m.AnswerKind, m.EvidenceState, redacted);
        }).ToList();

        // First load of a conversation opened in this session counts as a
        // resume; paging older never does.
        if (beforeSequenceNo is null) AssistantMetrics.ConversationResumed.Add(1);
        AssistantMetrics.ConversationLoadLatencyMs.Record(
            clock.ElapsedMilliseconds, new KeyValuePair<string, object?>("operation", "load"));
        return new AssistantConversationView(new AssistantConversationSummary(conversation, clientName), messages, rows.Count > take);
    }

    public async Task DeleteAsync(
        string accountingTenantId, string actorUserId, Guid conversationId, CancellationToken ct)
    {
        await RequireMemberAsync(accountingTenantId, actorUserId, ct);
        await _repository.DeleteAsync(accountingTenantId, actorUserId, conversationId, ct);
    }

    /// <summary>Lazy expiry after the retention period: at most one bounded run per interval per process.</summary>
    public async Task PurgeIfDueAsync(CancellationToken ct)
    {
        var now = _utcNow();
        var last = Interlocked.Read(ref _lastPurgeTicks);
        // The stamp is claimed with a compare-and-swap, so when several listings arrive together
        // only the one that swaps the value runs the purge; the rest return. The field is static,
        // so the interval is shared by every instance in the process. The stamp moves before the
        // run, so a failed run also waits a full interval.
        if (now.UtcTicks - last < PurgeEvery.Ticks || Interlocked.CompareExchange(ref _lastPurgeTicks, now.UtcTicks, last) != last)
            return;

        try
        {
            var cutoff = now - TimeSpan.FromDays(_options.RetentionDays);
            // Bounded passes, and only while there is a full batch to take — the
            // catch-up is amortized over listings that will happen anyway.
            for (var pass = 0; pass < PurgeBatchesPerRun; pass++)
            {
                var removed = await _repository.PurgeOlderThanAsync(cutoff, PurgeBatch, ct);
                // A short batch means nothing more is due. A run removes at most 5 × 500 = 2,500
                // conversations; any remainder waits for a later run.
                if (removed < PurgeBatch) break;
            }
        }
        // Background hygiene must never fail a listing.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type is logged, not its message.
            _logger?.LogWarning("Assistant conversation purge failed ({ExceptionType}).", ex.GetType().Name);
        }
    }

    private async Task RequireMemberAsync(string accountingTenantId, string actorUserId, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        if (role is null) throw Deny(AssistantConversationDenial.NotMember);
    }

    /// <summary>The release rule: an Active relationship the caller can still see.</summary>
    private async Task<AccountingPortfolioClient> RequireClientAsync(
        string accountingTenantId, string clientTenantId, string actorUserId, CancellationToken ct)
    {
        var client = await _portfolio.GetActiveClientAsync(accountingTenantId, clientTenantId, actorUserId, ct);
        // A portfolio entry with no client tenant id counts as unavailable, the same as no entry
        // at all.
        return client is { ClientTenantId: not null } ? client : throw Deny(AssistantConversationDenial.ClientUnavailable);
    }

    /// <summary>Active client ids → names for this accountant.</summary>
    private async Task<Dictionary<string, string>> ActiveClientsAsync(
        string accountingTenantId, string actorUserId, CancellationToken ct)
    {
        var portfolio = await _portfolio.ListAsync(accountingTenantId, actorUserId, ct);
        return portfolio
            .Where(c => c.Status == AccountingRelationshipStatus.Active && c.ClientTenantId is not null)
            .GroupBy(c => c.ClientTenantId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);
    }

    private async Task<HashSet<string>> AuthorizedClientIdsAsync(
        string accountingTenantId, string actorUserId, CancellationToken ct)
        => (await ActiveClientsAsync(accountingTenantId, actorUserId, ct)).Keys.ToHashSet(StringComparer.Ordinal);

    /// <summary>A stored exchange is replayed only while its grounding is still allowed.</summary>
    private async Task EnsureReadableAsync(
        string accountingTenantId, string actorUserId, AssistantStoredMessage message, CancellationToken ct)
    {
        // A message with no refs is replayable without reading the portfolio.
        if (message.ClientRefs.Count == 0) return;
        var authorized = await AuthorizedClientIdsAsync(accountingTenantId, actorUserId, ct);
        if (message.ClientRefs.Any(id => !authorized.Contains(id)))
            throw Deny(AssistantConversationDenial.ClientUnavailable);
    }

    private static AssistantConversationNotAvailableException Deny(AssistantConversationDenial reason)
    {
        var outcome = reason switch
        {
            AssistantConversationDenial.NotMember => "not_member",
            AssistantConversationDenial.ClientUnavailable => "client_unavailable",
            AssistantConversationDenial.ContextChanged => "context_changed",
            AssistantConversationDenial.ConversationFull => "conversation_full",
            _ => "not_available"
        };
        AssistantMetrics.ConversationAccessDenied.Add(1, new KeyValuePair<string, object?>("reason", outcome));
        return new AssistantConversationNotAvailableException(reason);
    }

    /// <summary>
    /// The first question, normalized and clipped to 60 characters: predictable
    /// and derivable from the first user message rather than an extra provider
    /// call.
    /// </summary>
    internal static string TitleFrom(string question)
    {
        var collapsed = Whitespace.Replace(question, " ").Trim();
        // The result never exceeds 60 characters. For example, an 80-character question keeps its
        // first 59 characters, trailing space trimmed, plus the ellipsis.
        return collapsed.Length <= 60 ? collapsed : collapsed[..59].TrimEnd() + "…";
    }

    private static string Truncate(string text, int max)
        => text.Length <= max ? text : text[..(max - 1)] + "…";

    /// <summary>
    /// The clients an answer was grounded in — what a later follow-up is allowed
    /// to rely on.
    /// </summary>
    private static IReadOnlyList<string> ClientRefsOf(AssistantResponse response)
        => response.Sources.Select(s => s.ClientTenantId)
            .Concat(response.Facts.Select(f => f.ClientTenantId))
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id!)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(50).ToList();
}
