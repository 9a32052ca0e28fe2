/*
 * Stores assistant conversations and their messages in PostgreSQL through Dapper, running every
 * command on the unit of work's shared connection and current transaction. Conversation reads,
 * listing and deletion filter by accounting tenant and creating user. The two append methods run
 * inside InTransactionAsync, lock the conversation row, return an already stored message when the
 * request repeats, and otherwise call InsertAsync. InsertAsync assigns the next sequence number
 * and updates the conversation's count and timestamps. The private row classes receive the aliased
 * columns and convert them to domain records, turning database DateTime values into UTC
 * DateTimeOffset through Utc.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Assistant;

namespace PririVel.Infrastructure.Persistence;

public sealed class AssistantConversationRepository : IAssistantConversationRepository
{
   // Columns are mapped with explicit aliases so the records bind independent of PostgreSQL naming.
   private const string ConversationColumns =
      "id AS Id, accounting_tenant_id AS AccountingTenantId, client_tenant_id AS ClientTenantId, " +
      "created_by_user_id AS CreatedByUserId, title AS Title, created_utc AS CreatedUtc, " +
      "updated_utc AS UpdatedUtc, last_message_utc AS LastMessageUtc, message_count AS MessageCount";

   /// <summary>
   /// The RETURNING clause in InsertAsync repeats this alias list inline, so any column change here
   /// must be mirrored there.
   /// </summary>
   private const string MessageColumns =
      "id AS Id, conversation_id AS ConversationId, sequence_no AS SequenceNo, role AS Role, " +
      "content AS Content, created_utc AS CreatedUtc, client_message_id AS ClientMessageId, " +
      "reply_to_message_id AS ReplyToMessageId, answer_kind AS AnswerKind, evidence_state AS EvidenceState, " +
      "client_refs AS ClientRefs";

   /// <summary>
   /// Every command passes _uow.Transaction, so reads and writes join whatever transaction the unit
   /// of work currently has open.
   /// </summary>
   private readonly IUnitOfWork _uow;

   public AssistantConversationRepository(IUnitOfWork uow)
   {
      _uow = uow;
   }

   /// <summary>
   /// SpecifyKind marks the value as UTC without shifting its clock time, so 10:00 becomes
   /// 10:00+00:00. An Unspecified or Local kind would otherwise pick up the machine's local offset.
   /// </summary>
   private static DateTimeOffset Utc(DateTime value) =>
      new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

   /// <summary>
   /// ON CONFLICT makes a repeated Id a no-op, and message_count always starts at 0. The result is
   /// re-read through GetAsync, so on a conflict the stored title and timestamps are returned, not
   /// the values passed in.
   /// </summary>
   public async Task<AssistantConversation> CreateIfAbsentAsync(AssistantConversation conversation, CancellationToken ct)
   {
      const string sql = """
          INSERT INTO assistant_conversations (id, accounting_tenant_id, client_tenant_id, created_by_user_id, title, created_utc, updated_utc, last_message_utc, message_count)
          VALUES (@Id, @AccountingTenantId, @ClientTenantId, @CreatedByUserId, @Title, @CreatedUtc, @UpdatedUtc, @LastMessageUtc, 0)
          ON CONFLICT (id) DO NOTHING;
          """;
      await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, conversation, _uow.Transaction, cancellationToken: ct));
      return await GetAsync(conversation.AccountingTenantId, conversation.CreatedByUserId, conversation.Id, ct);
   }

   /// <summary>
   /// A row is found only when id, tenant and owner all match, so a wrong tenant or owner looks the
   /// same as a missing conversation.
   /// </summary>
   public async Task<AssistantConversation?> GetAsync(string accountingTenantId, string ownerUserId, Guid conversationId, CancellationToken ct)
   {
      var sql = $"SELECT {ConversationColumns} FROM assistant_conversations " +
                "WHERE id = @conversationId AND accounting_tenant_id = @accountingTenantId AND created_by_user_id = @ownerUserId;";
      var row = await _uow.Connection.QuerySingleOrDefaultAsync<ConversationRow>(new CommandDefinition(
         sql,
         new { conversationId, accountingTenantId, ownerUserId },
         _uow.Transaction,
         cancellationToken: ct));
      return row?.ToDomain();
   }

   public async Task<IReadOnlyList<AssistantConversation>> ListAsync(
      string accountingTenantId, string ownerUserId, IReadOnlyCollection<string> allowedClientTenantIds,
      DateTimeOffset? beforeLastMessageUtc, Guid? beforeId, int limit, CancellationToken ct)
   {
      // Keyset cursor: the row comparison matches the ORDER BY, so after a page ending at (T, X)
      // the next page holds rows older than T plus rows at T with id below X. If only one cursor
      // value is given, the cursor is dropped and the first page is returned.
      string cursor = beforeLastMessageUtc != null && beforeId != null
         ? "AND (last_message_utc, id) < (@beforeLastMessageUtc, @beforeId)"
         : "";
      var sql = $"SELECT {ConversationColumns}\n" +
                "FROM assistant_conversations\n" +
                "WHERE accounting_tenant_id = @accountingTenantId AND created_by_user_id = @ownerUserId\n" +
                "  AND (client_tenant_id IS NULL OR client_tenant_id = ANY(@allowed))\n" +
                $"  {cursor}\n" +
                "ORDER BY last_message_utc DESC, id DESC\nLIMIT @limit;";
      var rows = await _uow.Connection.QueryAsync<ConversationRow>(new CommandDefinition(
         sql,
         new { accountingTenantId, ownerUserId, allowed = allowedClientTenantIds.ToArray(), beforeLastMessageUtc, beforeId, limit },
         _uow.Transaction,
         cancellationToken: ct));
      return rows.Select(r => r.ToDomain()).ToList();
   }

   public async Task<(AssistantAppendResult? Result, AssistantAppendFailure? Failure)> AppendUserMessageAsync(
      Guid conversationId, Guid clientMessageId, string content, DateTimeOffset nowUtc, int maxMessages, CancellationToken ct)
   {
      // Outcomes: (null, None) when the conversation does not exist, (null, ConversationFull) when
      // it has no room, and otherwise a result flagged as created or as a repeat.
      return await InTransactionAsync(async () =>
      {
         // Row lock serializes concurrent sends in this conversation; MVCC snapshots alone
         // would let two transactions each pass the completion check and admit a turn twice.
         const string lockSql = "SELECT message_count FROM assistant_conversations WHERE id = @conversationId FOR UPDATE;";
         int? count = await _uow.Connection.QuerySingleOrDefaultAsync<int?>(new CommandDefinition(
            lockSql, new { conversationId }, _uow.Transaction, cancellationToken: ct));
         if (count == null)
            return (null, AssistantAppendFailure.None);

         const string existingSql = "SELECT " + MessageColumns + " FROM assistant_messages " +
                                    "WHERE conversation_id = @conversationId AND client_message_id = @clientMessageId;";
         var existing = await _uow.Connection.QuerySingleOrDefaultAsync<MessageRow>(new CommandDefinition(
            existingSql, new { conversationId, clientMessageId }, _uow.Transaction, cancellationToken: ct));
         // A repeated clientMessageId returns the original message and any answer already stored
         // for it, without inserting anything or checking capacity, so a retry still succeeds
         // after the conversation fills up.
         if (existing != null)
         {
            const string followUpSql = "SELECT " + MessageColumns + " FROM assistant_messages WHERE reply_to_message_id = @Id;";
            var followUp = await _uow.Connection.QuerySingleOrDefaultAsync<MessageRow>(new CommandDefinition(
               followUpSql, new { existing.Id }, _uow.Transaction, cancellationToken: ct));
            return (new AssistantAppendResult(existing.ToDomain(), false, followUp?.ToDomain()), AssistantAppendFailure.None);
         }

         // Room is kept for both the question and its answer. With maxMessages 20, a count of 18
         // gives 20 and is admitted, while 19 gives 21 and is refused.
         if (count.Value + 2 > maxMessages)
            return (null, AssistantAppendFailure.ConversationFull);

         var inserted = await InsertAsync(conversationId, "user", content, nowUtc, clientMessageId, null, null,
            null, Array.Empty<string>(), ct);
         return (new AssistantAppendResult(inserted.ToDomain(), true, null), AssistantAppendFailure.None);
      }, ct);
   }

   public async Task<(AssistantStoredMessage Message, bool Created)> AppendAssistantMessageAsync(
      Guid conversationId, Guid replyToMessageId, string content, string answerKind, string evidenceState,
      IReadOnlyList<string> clientRefs, DateTimeOffset nowUtc, CancellationToken ct)
   {
      return await InTransactionAsync(async () =>
      {
         // Takes the same row lock as user sends, so answers and questions are inserted one at a
         // time. If the conversation is missing nothing is locked, and the question lookup below
         // then fails.
         const string lockSql = "SELECT 1 FROM assistant_conversations WHERE id = @conversationId FOR UPDATE;";
         await _uow.Connection.ExecuteAsync(new CommandDefinition(lockSql, new { conversationId }, _uow.Transaction, cancellationToken: ct));

         // The target must be a user message in this conversation. Throwing here makes
         // InTransactionAsync roll back when it owns the transaction.
         const string questionSql = "SELECT id FROM assistant_messages WHERE id = @replyToMessageId AND conversation_id = @conversationId AND role = 'user';";
         var questionId = await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(
            questionSql, new { replyToMessageId, conversationId }, _uow.Transaction, cancellationToken: ct));
         if (questionId == null)
            throw new InvalidOperationException("The answered message does not belong to this conversation.");

         // Each question keeps at most one answer. A second call returns the stored answer with
         // Created false and discards the new content.
         const string existingSql = "SELECT " + MessageColumns + " FROM assistant_messages WHERE reply_to_message_id = @replyToMessageId;";
         var existing = await _uow.Connection.QuerySingleOrDefaultAsync<MessageRow>(new CommandDefinition(
            existingSql, new { replyToMessageId }, _uow.Transaction, cancellationToken: ct));
         if (existing != null)
            return (existing.ToDomain(), false);

         var inserted = await InsertAsync(conversationId, "assistant", content, nowUtc, null, replyToMessageId,
            answerKind, evidenceState, clientRefs, ct);
         return (inserted.ToDomain(), true);
      }, ct);
   }

   // Inserts a message with the next sequence number inside the conversation's row lock and
   // bumps conversation metadata - callers hold the row lock.
   private async Task<MessageRow> InsertAsync(Guid conversationId, string role, string content, DateTimeOffset nowUtc,
      Guid? clientMessageId, Guid? replyToMessageId, string? answerKind, string? evidenceState,
      IReadOnlyList<string> clientRefs, CancellationToken ct)
   {
      // The sequence number is MAX + 1 for the conversation, so the first message gets 1. This
      // depends on the caller's row lock: without it, two inserts could read the same MAX.
      const string sql = """
          INSERT INTO assistant_messages (conversation_id, sequence_no, role, content, created_utc, client_message_id, reply_to_message_id, answer_kind, evidence_state, client_refs)
          VALUES (@conversationId, (SELECT COALESCE(MAX(sequence_no), 0) + 1 FROM assistant_messages WHERE conversation_id = @conversationId), @role, @content, @nowUtc,
                  @clientMessageId, @replyToMessageId, @answerKind, @evidenceState, @clientRefs)
          RETURNING id AS Id, conversation_id AS ConversationId, sequence_no AS SequenceNo, role AS Role, content AS Content, created_utc AS CreatedUtc, client_message_id AS ClientMessageId, reply_to_message_id AS ReplyToMessageId, answer_kind AS AnswerKind, evidence_state AS EvidenceState, client_refs AS ClientRefs;
          """;
      var row = await _uow.Connection.QuerySingleAsync<MessageRow>(new CommandDefinition(
         sql,
         new { conversationId, role, content, nowUtc, clientMessageId, replyToMessageId, answerKind, evidenceState, clientRefs = clientRefs.ToArray() },
         _uow.Transaction,
         cancellationToken: ct));

      // GREATEST keeps last_message_utc from moving backwards when nowUtc is earlier than the
      // stored value. message_count counts both roles, which is the total AppendUserMessageAsync
      // checks against.
      const string bumpSql = "UPDATE assistant_conversations SET message_count = message_count + 1, " +
                             "last_message_utc = GREATEST(last_message_utc, @nowUtc), updated_utc = @nowUtc " +
                             "WHERE id = @conversationId;";
      await _uow.Connection.ExecuteAsync(new CommandDefinition(
         bumpSql, new { conversationId, nowUtc }, _uow.Transaction, cancellationToken: ct));
      return row;
   }

   public async Task<IReadOnlyList<AssistantStoredMessage>> ListMessagesAsync(
      Guid conversationId, int? beforeSequenceNo, int limit, CancellationToken ct)
   {
      // Descending order with LIMIT picks the newest messages before the cursor, and the list is
      // then reversed. With sequences 1 to 10, before 8 and limit 3, rows 7, 6, 5 are read and 5,
      // 6, 7 are returned. Rows are filtered by conversation id only.
      string before = beforeSequenceNo != null ? "AND sequence_no < @beforeSequenceNo" : "";
      var sql = $"SELECT {MessageColumns} FROM assistant_messages\n" +
                $"WHERE conversation_id = @conversationId {before}\n" +
                "ORDER BY sequence_no DESC\nLIMIT @limit;";
      var rows = await _uow.Connection.QueryAsync<MessageRow>(new CommandDefinition(
         sql, new { conversationId, beforeSequenceNo, limit }, _uow.Transaction, cancellationToken: ct));
      return rows.Reverse().Select(r => r.ToDomain()).ToList(); // chronological order for the caller
   }

   public async Task<bool> DeleteAsync(string accountingTenantId, string ownerUserId, Guid conversationId, CancellationToken ct)
   {
      // Scoped off assistant_conversations directly so the DELETE's WHERE clause is provably
      // tenant-matched against the caller's own columns.
      const string sql = "DELETE FROM assistant_conversations WHERE id = @conversationId " +
                         "AND accounting_tenant_id = @accountingTenantId AND created_by_user_id = @ownerUserId;";
      // Returns false both when the conversation does not exist and when it belongs to another
      // tenant or owner.
      int affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(
         sql, new { conversationId, accountingTenantId, ownerUserId }, _uow.Transaction, cancellationToken: ct));
      return affected > 0;
   }

   /// <summary>
   /// Deletes at most batch conversations, oldest last_message_utc first, and returns how many rows
   /// went, so repeated calls work through the backlog until 0 is returned.
   /// </summary>
   public async Task<int> PurgeOlderThanAsync(DateTimeOffset cutoffUtc, int batch, CancellationToken ct)
   {
      const string sql = """
          DELETE FROM assistant_conversations
          WHERE id IN (SELECT id FROM assistant_conversations WHERE last_message_utc < @cutoffUtc ORDER BY last_message_utc LIMIT @batch);
          """;
      return await _uow.Connection.ExecuteAsync(new CommandDefinition(
         sql, new { cutoffUtc, batch }, _uow.Transaction, cancellationToken: ct));
   }

   /// <summary>
   /// The transaction is begun and ended here only when none is already open. Otherwise work runs
   /// inside the caller's transaction, and commit or rollback stays with the caller.
   /// </summary>
   private async Task<T> InTransactionAsync<T>(Func<Task<T>> work, CancellationToken ct)
   {
      bool owns = _uow.Transaction == null;
      if (owns) await _uow.BeginAsync(ct);
      try
      {
         T result = await work();
         if (owns) await _uow.CommitAsync(ct);
         return result;
      }
      catch
      {
         // Rollback uses CancellationToken.None, so a cancelled ct cannot stop the rollback
         // itself.
         if (owns) await _uow.RollbackAsync(CancellationToken.None);
         throw;
      }
   }

   private sealed class ConversationRow
   {
      public Guid Id { get; set; }
      public string AccountingTenantId { get; set; } = "";
      public string? ClientTenantId { get; set; }
      public string CreatedByUserId { get; set; } = "";
      public string Title { get; set; } = "";
      public DateTime CreatedUtc { get; set; }
      public DateTime UpdatedUtc { get; set; }
      public DateTime LastMessageUtc { get; set; }
      public int MessageCount { get; set; }

      public AssistantConversation ToDomain() => new(
         Id, AccountingTenantId, ClientTenantId, CreatedByUserId, Title,
         Utc(CreatedUtc), Utc(UpdatedUtc), Utc(LastMessageUtc), MessageCount);
   }

   private sealed class MessageRow
   {
      public Guid Id { get; set; }
      public Guid ConversationId { get; set; }
      public int SequenceNo { get; set; }
      public string Role { get; set; } = "";
      public string Content { get; set; } = "";
      public DateTime CreatedUtc { get; set; }
      public Guid? ClientMessageId { get; set; }
      public Guid? ReplyToMessageId { get; set; }
      public string? AnswerKind { get; set; }
      public string? EvidenceState { get; set; }
      public string[]? ClientRefs { get; set; }

      /// <summary>
      /// Any role text other than "assistant" maps to User, and a null ClientRefs array becomes an
      /// empty one.
      /// </summary>
      public AssistantStoredMessage ToDomain() => new(
         Id, ConversationId, SequenceNo,
         Role == "assistant" ? AssistantMessageRole.Assistant : AssistantMessageRole.User,
         Content, Utc(CreatedUtc), ClientMessageId, ReplyToMessageId, AnswerKind, EvidenceState,
         ClientRefs ?? Array.Empty<string>());
   }
}
