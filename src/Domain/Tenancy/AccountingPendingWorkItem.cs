/*
 * Immutable record of one pending accounting work item for a client tenant, optionally pointing at
 * a document file, e-fatura record or document request.
 */
namespace PririVel.Domain.Tenancy;

public sealed record AccountingPendingWorkItem(
    string ClientTenantId,
    string ClientName,
    string RelationshipId,
    AccountingPendingWorkType Type,
    string Description,
    DateTimeOffset OccurredUtc,
    Guid? DocumentFileId,
    Guid? EFaturaRecordId,
    Guid? DocumentRequestId = null,
    DateTimeOffset? DocumentRequestLastReminderSentUtc = null,
    bool SourceMayBeTruncated = false);
