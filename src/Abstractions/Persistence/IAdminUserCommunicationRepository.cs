using PririVel.Application.Communication;

namespace PririVel.Abstractions.Persistence;

public interface IAdminUserCommunicationRepository
{
    /// <summary>
    /// Returns null when the user has no profile.
    /// </summary>
    Task<AdminCommunicationProfile?> GetProfileAsync(string userId, CancellationToken ct);
    Task<List<AdminCommunicationCompanyRow>> ListCompaniesAsync(string userId, CancellationToken ct);
    Task<List<AdminCommunicationEmailLogRow>> ListRecentEmailsAsync(string userId, int limit, CancellationToken ct);
    Task LogEmailSentAsync(string userId, string templateKey, string subject, string bodyHtml, string sentByUserId, CancellationToken ct);

    Task<List<AdminCommunicationCandidateProfile>> ListCommunicationCandidatesAsync(int limit, CancellationToken ct);
    /// <summary>
    /// Pace is per user and template, so the same template can be spaced out per recipient.
    /// </summary>
    Task<AdminCommunicationEmailPaceInfo> GetEmailPaceAsync(string userId, string templateKey, CancellationToken ct);

    /// <summary>
    /// Regista a data do último login bem-sucedido do utilizador
    /// (<c>users.last_login_at</c>). Best-effort: nunca lança erro para o
    /// caminho de login.
    /// </summary>
    Task TouchLastLoginAsync(string userId, CancellationToken ct);
}
