/*
 * Defines the input and output of a bank statement upload intake. The request carries tenant,
 * user, requester role, file name, declared content type and the content stream. The result pairs
 * a status with optional fields, and its factory methods fill only the fields that fit an accepted
 * or rejected outcome.
 */
using System.Security.Cryptography;

using System.IO;

using PririVel.Domain.Tenancy;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementUploadIntakeRequest
{
    public required string TenantId { get; init; }
    public required string UserId { get; init; }
    /// <summary>
    /// This property is required, yet it may still be null. The caller must set it explicitly even
    /// when no role applies.
    /// </summary>
    public required TenantUserRole? RequesterRole { get; init; }

    public required string OriginalFileName { get; init; }
    public string? DeclaredContentType { get; init; }

    public required Stream Content { get; init; }
}

public sealed class BankStatementUploadIntakeResult
{
    public required BankStatementUploadIntakeStatus Status { get; init; }

    public string? UploadId { get; init; }
    public string? TechnicalStatus { get; init; }
    public string? RejectionReason { get; init; }
    public string? QuotaCode { get; init; }

    /// <summary>
    /// The upload id and technical status are set only on acceptance, and a rejection reason is
    /// left null.
    /// </summary>
    public static BankStatementUploadIntakeResult Accepted(string uploadId, string technicalStatus)
        => new()
        {
            Status = BankStatementUploadIntakeStatus.Accepted,
            UploadId = uploadId,
            TechnicalStatus = technicalStatus
        };

    public static BankStatementUploadIntakeResult Rejected(BankStatementUploadIntakeStatus status, string reason)
        => new()
        {
            Status = status,
            RejectionReason = reason
        };

    /// <summary>
    /// This overload adds a quota code, for rejections that the quota meter can attribute to a
    /// specific denial.
    /// </summary>
    public static BankStatementUploadIntakeResult Rejected(
        BankStatementUploadIntakeStatus status,
        string reason,
        string quotaCode)
        => new()
        {
            Status = status,
            RejectionReason = reason,
            QuotaCode = quotaCode
        };
}
