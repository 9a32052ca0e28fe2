namespace PririVel.Domain.Tenancy;

// Closed set of onboarding outcomes beyond success (accounting firm onboarding
// contract, 066). Every value is a stable machine code; the client maps each to
// a localized sentence and never renders server prose. InvalidFirmData covers
// the structured field errors in the same response; NifUnavailable is the safe
// uniqueness answer (already claimed, currently being processed, malformed, or
// refused before any external registry call), deliberately content-free so it
// cannot enumerate NIF holders.
public enum AccountingOnboardingErrorCode
{
    /// <summary>
    /// Values follow declaration order; append new codes so that any number already stored or sent
    /// keeps its meaning.
    /// </summary>
    AccountNotEligible,
    InvalidFirmData,
    NifUnavailable,
    AlreadyHasFirm,
}
