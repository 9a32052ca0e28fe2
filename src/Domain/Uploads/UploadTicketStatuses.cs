/*
 * String values for an upload ticket's status, separate from its state constants: issued,
 * consuming, completed, revoked.
 */
namespace PririVel.Domain.Uploads;

public static class UploadTicketStatuses
{
    public const string Issued = "issued";
    public const string Consuming = "consuming";
    public const string Completed = "completed";
    public const string Revoked = "revoked";
}
