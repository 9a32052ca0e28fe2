/*
 * Conflict exception whose fixed message reports an existing pending or active relationship for
 * the client tenant.
 */
namespace PririVel.Domain.Tenancy;

public sealed class AccountingRelationshipConflictException() : InvalidOperationException(
    "A pending or active accounting relationship already exists for this client tenant.");
