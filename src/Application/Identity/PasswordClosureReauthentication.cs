using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;

namespace PririVel.Application.Identity;

/// <summary>
/// Reautenticação ao nível da aplicação com password para segredos de fecho.
/// O token é mantido apenas em memória (processo único de API).
/// </summary>
public sealed class PasswordClosureReauthentication : IClosureReauthenticationVerifier
{
    private readonly IUserCredentialRepository _credentials;
    /// <summary>
    /// Static, so tokens outlive instances, but they are held in process memory only and lost on
    /// restart. There is one slot per user, so issuing again replaces the previous token.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _issued = new(StringComparer.Ordinal);

    public PasswordClosureReauthentication(IUserCredentialRepository credentials)
    {
        _credentials = credentials;
    }

    /// <summary>
    /// Emite um token de reautenticação de uso único após confirmar a password.
    /// Não cria sessão; a verificação exige o mesmo utilizador e este token.
    /// </summary>
    public async Task<string?> IssueAsync(string userId, string password, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrEmpty(password)) return null;
        if (!await _credentials.HasPasswordAsync(userId, ct)) return null;
        if (!await _credentials.ValidatePasswordAsync(userId, password, ct)) return null;

        // 24 random bytes become 48 hex characters.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _issued[userId] = token;
        return token;
    }

    public Task<bool> CanReauthenticateAsync(string userId, CancellationToken ct)
        => _credentials.HasPasswordAsync(userId, ct);

    public Task<bool> VerifyAndConsumeAsync(string userId, string reauthToken, CancellationToken ct)
    {
        // TryRemove consumes the issued token before the comparison. Even a wrong token discards
        // it, so each token can be checked once.
        if (string.IsNullOrEmpty(reauthToken) || !_issued.TryRemove(userId, out var issued))
            return Task.FromResult(false);
        // Fixed-time comparison, so the time taken does not depend on how many leading characters
        // match.
        return Task.FromResult(CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(issued),
            Encoding.UTF8.GetBytes(reauthToken)));
    }
}
