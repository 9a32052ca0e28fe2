namespace PririVel.Domain.Tenancy;

// Provenance discriminator for accounting_firms.firm_profile_origin
// (migrations 062, 067). Two writers only:
//   - onboarding: accepted public accounting-firm onboarding (066); rows
//     capture legal_entity_type as self-attested and NIF-Autenticação.gov
//     verified.
//   - legacy_backfill: a superowner classified the firm through the firm
//     administration management surface (068). Customer-managed changed
//     onboarding/support RLS-invoker UPDATE path, never a firm setting.
// Authoritative directory/directory-detail projectors default a party of
// unknown provenance to self_attested rather than verified.
public static class AccountingFirmProfileOrigins
{
    /// <summary>
    /// These two literals are the only origins. A stored value matching neither is of unknown
    /// provenance and is shown as self-attested.
    /// </summary>
    public const string Onboarding = "onboarding";
    public const string LegacyBackfill = "legacy_backfill";
}
