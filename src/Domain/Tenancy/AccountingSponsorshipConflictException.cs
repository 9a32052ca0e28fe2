/*
 * Conflict exception whose fixed message reports an open accounting sponsorship already existing
 * for the client tenant.
 */
namespace PririVel.Domain.Tenancy;

public sealed class AccountingSponsorshipConflictException() : InvalidOperationException(
    "An open accounting sponsorship already exists for this client tenant.");
