using System;
using System.Collections.Generic;

namespace PririVel.Domain.Assistant;

/// <summary>
/// Một bên của correlation: receipt / canonical_match / bank_record / control identity.
/// <para>Field nào null nghĩa là nguồn không cung cấp giá trị đó (theo lấu Domain rule
/// "missing source must not be displayed as zero").</para>
/// </summary>
/// <param name="Kind">Nhãn nguồn của bên này.</param>
/// <param name="SourceId">ID gốc trong nguồn (receipt id, canonical match id, transaction id...).</param>
/// <param name="Label">Nhãn hiển thị (không trim — backend giữ nguyên evidence string gốc).</param>
/// <param name="Date">Ngày giao dịch / ký hợp đồng / nhận email — null nếu nguồn không cho.</param>
/// <param name="Amount">Số tiền — null nếu nguồn không cho (không fabricate 0).</param>
/// <param name="Currency">ISO code — null nếu nguồn không cho.</param>
public sealed record AssistantCorrelationSide(
    AssistantCorrelationSideKind Kind,
    string? SourceId,
    string? Label,
    DateOnly? Date,
    decimal? Amount,
    string? Currency);

/// <summary>
/// Một correlation candidate giữa hai nguồn dữ liệu.
/// <para>Backend phải kế thừa semantic contract: candidate KHÔNG implicit-included nếu Strength=Candidate;
/// KHÔNG được suppress evidence state phía FE.</para>
/// </summary>
/// <param name="Type">Loại correlation.</param>
/// <param name="Left">Bên trái của correlation.</param>
/// <param name="Right">Bên phải của correlation.</param>
/// <param name="Strength">Độ mạnh: Strong (auto-eligible), Candidate (review-required), None.</param>
/// <param name="Reasons">Tags giải thích quyết định strength.</param>
/// <param name="CanonicalMatchStatus">Trạng thái match (từ canonical_receipt_matches).</param>
/// <param name="SuggestedNextStep">Bước kế tiếp đề xuất.</param>
public sealed record AssistantCorrelation(
    AssistantCorrelationType Type,
    AssistantCorrelationSide Left,
    AssistantCorrelationSide Right,
    AssistantCorrelationStrength Strength,
    IReadOnlyList<AssistantCorrelationReason> Reasons,
    AssistantCanonicalMatchStatus CanonicalMatchStatus,
    AssistantSuggestedNextStep? SuggestedNextStep = null);
