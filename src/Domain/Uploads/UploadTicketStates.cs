/*
 * Lowercase string values for an upload ticket's state: ready, in_progress, completed.
 */
namespace PririVel.Domain.Uploads;

public static class UploadTicketStates
{
    public const string Ready = "ready";
    public const string InProgress = "in_progress";
    public const string Completed = "completed";
}
