/*
 * Two sealed records give views of an upload ticket: a status with nullable resource and technical
 * fields, and a description that adds the tenant and a byte limit.
 */
using System;

namespace PririVel.Domain.Uploads
{
    public sealed record UploadTicketStatus(Guid Id, string Kind, string Status, DateTimeOffset ExpiresUtc, string? ResourceId, string? TechnicalStatus);

    public sealed record UploadTicketDescription(Guid Id, string TenantId, string Kind, string State, DateTimeOffset ExpiresUtc, int MaxBytes);
}
