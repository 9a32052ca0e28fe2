using PririVel.Domain.Assistant;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Armazenamento tenant-scoped do assistente: conversas e mensagens. Nunca
/// TranslateActingUserId/BypassRls — queries explícitas com
/// tenant_id = :tenant AND owner_user_id = :user (regra dura das migrações).
/// </summary>
public interface IAssistantConversationRepository
{
    /// <summary>
    /// Cria a conversa se não existir; se já existir (por conversationId e
    /// tenant) devolve a existente sem alterar — usado para create-if-absent e
    /// anti-forja (conversa de outro par = não encontrada).
    /// </summary>
    Task<AssistantConversation> CreateIfAbsentAsync(AssistantConversation conversation, CancellationToken ct);

    /// <summary>
    /// Reads require tenant and owner, so another user's conversation reads as not found.
    /// </summary>
    Task<AssistantConversation?> GetAsync(string accountingTenantId, string ownerUserId, Guid conversationId, CancellationToken ct);

    /// <summary>Lista paginada por (last_message_utc desc, id desc), com filtro opcional de cliente.</summary>
    Task<IReadOnlyList<AssistantConversation>> ListAsync(
        string accountingTenantId,
        string ownerUserId,
        IReadOnlyCollection<string> allowedClientTenantIds,
        DateTimeOffset? beforeLastMessageUtc,
        Guid? beforeId,
        int limit,
        CancellationToken ct);

    /// <summary>
    /// Acrescenta a mensagem do utilizador atómico sob lock da conversa
    /// (MAX+1 + limite + touch numa única roundtrip). Se a conversa já não
    /// existir → Failure. clientMessageId repetido → mensagem existente
    /// (Replay) sem consumir limite. Excede maxMessages → LimitReached.
    /// </summary>
    Task<(AssistantAppendResult? Result, AssistantAppendFailure? Failure)> AppendUserMessageAsync(
        Guid conversationId,
        Guid clientMessageId,
        string content,
        DateTimeOffset nowUtc,
        int maxMessages,
        CancellationToken ct);

    /// <summary>
    /// Mensagem do assistente idempotente por (conversation_id,
    /// reply_to_message_id): replay devolve a existente.
    /// </summary>
    Task<(AssistantStoredMessage Message, bool Created)> AppendAssistantMessageAsync(
        Guid conversationId,
        Guid replyToMessageId,
        string content,
        string answerKind,
        string evidenceState,
        IReadOnlyList<string> clientRefs,
        DateTimeOffset nowUtc,
        CancellationToken ct);

    /// <summary>
    /// Mensagens por sequence_no ASCENDENTE (início lógico da conversa), com
    /// paginação cursor por sequência (subir a conversa longa). beforeSequenceNo
    /// traz as anteriores a ele; sem cursor traz as mais antigas da página.
    /// </summary>
    Task<IReadOnlyList<AssistantStoredMessage>> ListMessagesAsync(
        Guid conversationId,
        int? beforeSequenceNo,
        int limit,
        CancellationToken ct);

    /// <summary>
    /// Also owner-scoped; false when nothing matched that tenant, owner and conversation.
    /// </summary>
    Task<bool> DeleteAsync(string accountingTenantId, string ownerUserId, Guid conversationId, CancellationToken ct);

    /// <summary>Apaga em lotes conversas cuja última mensagem é mais antiga que o corte; devolve o total apagado.</summary>
    Task<int> PurgeOlderThanAsync(DateTimeOffset cutoffUtc, int batch, CancellationToken ct);
}
