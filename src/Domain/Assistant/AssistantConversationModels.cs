using System;
using System.Collections.Generic;

namespace PririVel.Domain.Assistant;

/// <summary>
/// Một message persisted của <c>assistant_messages</c>, shape đã sẵn sàng cho DTO mapping.
/// </summary>
/// <param name="Id">PK GUID của message (client-supplied cho phép idempotent retry).</param>
/// <param name="ConversationId">FK tới <c>assistant_conversations</c>.</param>
/// <param name="SequenceNo">Bigint tăng dần per-conversation; reply kế cận nhận id liền kề.</param>
/// <param name="Role">Vai trò message trong lịch sử.</param>
/// <param name="Content">Nội dung gốc (text) — không bị trim trên đường lưu.</param>
/// <param name="CreatedUtc">Server time — không nhận từ client.</param>
/// <param name="ClientMessageId">ID gốc client sinh; dùng làm dedup key.</param>
/// <param name="ReplyToMessageId">Liên kết assistant reply tới user message sinh ra nó.</param>
/// <param name="AnswerKind">AnswerKind gửi lên từ frontend (echo lại để persist).</param>
/// <param name="EvidenceState">EvidenceState gửi lên (FULLY_INFORMED/PARTIALLY_INFORMED/...).</param>
/// <param name="ClientRefs">ClientRef tokens (vd 'finance:operating', 'control:FIN001').</param>
public sealed record AssistantStoredMessage(
    Guid Id,
    Guid ConversationId,
    int SequenceNo,
    AssistantMessageRole Role,
    string Content,
    DateTimeOffset CreatedUtc,
    Guid? ClientMessageId,
    Guid? ReplyToMessageId,
    string AnswerKind,
    string EvidenceState,
    IReadOnlyList<string> ClientRefs);

/// <summary>
/// Kết quả append message đã đăng ký trong conversation; trả về cả user/assistant message.
/// <para><see cref="Message"/> là message user vừa append. <see cref="Reply"/> là assistant message
/// canned ghi đồng thời để đảm bảo user log có slot trả lời liền kề ngay sau khi client retry
/// (caller thường dùng Reply làm payload trả về; Message trả về dưới dạng
/// "your message has been recorded").</para>
/// <para><see cref="Created"/> = false khi idempotent retry: message với cùng
/// <c>ClientMessageId</c> trong cùng conversation đã tồn tại — trả lại row cũ + reply cũ, KHÔNG insert mới.</para>
/// </summary>
public sealed record AssistantAppendResult(
    AssistantStoredMessage Message,
    bool Created,
    AssistantStoredMessage Reply);
