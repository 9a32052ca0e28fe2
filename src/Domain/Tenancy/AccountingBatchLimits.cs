namespace PririVel.Domain.Tenancy;

// The batch-size policy, defined once across the Blazor client and the API.
// Locked by migration 052. The UI enforces the lower of these two caps for the
// chosen action; the server is the authoritative check (modes 070/071).
public static class AccountingBatchLimits
{
    // The system-wide maximum clients one staff batch may carry. Each item is
    // validated, audited, and reported per client; the cap keeps a batch's
    // blast radius and request payload bounded.
    public const int MaxItems = 50;

    // A tighter cap for transactional reminder sends. Sending executes SMTP
    // work synchronously, so it stays small and predictable. Enforced by the
    // API validator (ClientBatchActionRequestValidator); the UI mirrors it.
    public const int MaxReminderItems = 10;
}
