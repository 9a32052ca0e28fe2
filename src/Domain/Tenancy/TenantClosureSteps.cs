using System.Text.Json.Serialization;

namespace PririVel.Domain.Tenancy;

/// <summary>
/// The idempotence ledger for a tenant closure. One lifecycle step per key, so a
/// crashed or retried walk never notifies twice, never sends a reminder that
/// already went out, and never re-attempts a billing close that already succeeded.
/// </summary>
public sealed class TenantClosureSteps
{
    /// <summary>The keys under which the steps are persisted.</summary>
    public static class Keys
    {
        /// <summary>
        /// These strings are the stored keys, so renaming one would cut it off from steps already
        /// saved.
        /// </summary>
        public const string DirectBilling = "directBilling";
        public const string AccountingBilling = "accountingBilling";
        public const string EndedRelationshipIds = "endedRelationshipIds";
        public const string FirmClientTenantIds = "firmClientTenantIds";
        public const string Notified = "notified";
        public const string Reminder14Sent = "reminder14Sent";
        public const string Reminder3Sent = "reminder3Sent";
    }

    /// <summary>
    /// Null means the direct billing close has not been recorded yet.
    /// </summary>
    public string? DirectBilling { get; set; }

    public string? AccountingBilling { get; set; }

    /// <summary>
    /// Lists relationships already ended, so a retry skips them.
    /// </summary>
    public List<string>? EndedRelationshipIds { get; set; }

    public List<string>? FirmClientTenantIds { get; set; }

    /// <summary>
    /// Null until notification is recorded; with the reminder flags, checking it stops a retried
    /// walk from sending twice.
    /// </summary>
    public bool? Notified { get; set; }

    public bool? Reminder14Sent { get; set; }
    public bool? Reminder3Sent { get; set; }

    /// <summary>
    /// True once every step of the closure walk is recorded: both billing closes, the ended
    /// relationships and the notification. The reminders are not part of the walk.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete =>
        DirectBilling is not null && AccountingBilling is not null && EndedRelationshipIds is not null && Notified is not null;
}
