/*
 * Result of claiming an upload ticket: claimed, completed, in progress, or invalid.
 */
namespace PririVel.Domain.Uploads;

public enum UploadTicketClaimOutcome
{
    Claimed,
    Completed,
    InProgress,
    Invalid,
}
