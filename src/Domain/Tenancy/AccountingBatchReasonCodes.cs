namespace PririVel.Domain.Tenancy;

// Closed, stable machine codes for batch-item outcomes. The localized text for a
// code lives only in the client resource file; the API returns codes, never
// translated prose. A skip/failure reason the UI does not know falls back to a
// generic label, so adding a code is safe and never leaks a raw message.
public static class AccountingBatchReasonCodes
{
    // A status change does not apply to the client's current state (for
    // example deactivating a client that is already inactive).
    public const string NotAvailable = "not_available";

    // The staff member is already the singleton assigned accountant.
    public const string AlreadyAssigned = "already_assigned";

    // The staff member is not the singleton assigned accountant (unassign).
    public const string NotAssigned = "not_assigned";

    // Reserved for the reminder flow; a client was reminded too recently.
    public const string RecentlyReminded = "recently_reminded";

    // Reserved for the reminder flow; no usable recipient address.
    public const string NoRecipient = "no_recipient";

    // An unexpected per-client failure; the batch continues.
    public const string UnexpectedError = "unexpected_error";
}
