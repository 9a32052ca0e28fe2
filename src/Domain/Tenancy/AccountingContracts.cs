/*
 * Immutable records describe an accounting firm's tenant profile, a membership in that tenant with
 * its role, and an onboarding request with its result. Onboarding failures raise an exception that
 * carries an error code.
 */
using System;

namespace PririVel.Domain.Tenancy
{
    /// <summary>Perfil fiscal REAL de la asesoría (diferenciado del piloto/demo).</summary>
    public sealed record AccountingFirmProfile(string TenantId, string CreatedByUserId,
        string Origin, DateTimeOffset CreatedUtc);

    public sealed record AccountingFirmMembership(string TenantId, string Name, string Nif,
        TenantEntityType EntityType, TenantUserRole Role);

    public sealed record AccountingFirmOnboardingRequest(string FirmName, string Nif,
        TenantEntityType EntityType, string UserName);
    public sealed record AccountingFirmOnboardingResult(string TenantId, bool Created, bool ProfileCompleted);

    /// <summary>Error de alta con código estable.</summary>
    public sealed class AccountingOnboardingException : Exception
    {
        public AccountingOnboardingErrorCode Code { get; }
        /// <summary>
        /// The code is kept apart from the message, so callers can branch on Code without parsing
        /// the message text.
        /// </summary>
        public AccountingOnboardingException(AccountingOnboardingErrorCode code, string message) : base(message) { Code = code; }
    }
}
