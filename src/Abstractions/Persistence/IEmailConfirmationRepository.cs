/*
 * Declares per-user email confirmation storage. It creates a token with an expiry, fetches a valid
 * one, marks it consumed by id, and invalidates all of a user's tokens.
 */
using PririVel.Domain.Identity;

namespace PririVel.Abstractions.Persistence;

public interface IEmailConfirmationRepository
{
    Task CreateAsync(string userId, string token, DateTimeOffset expiresAtUtc, CancellationToken ct);
    Task<EmailConfirmation?> GetValidAsync(string token, CancellationToken ct);
    Task MarkConsumedAsync(Guid id, CancellationToken ct);
    Task InvalidateAllAsync(string userId, CancellationToken ct);
}
