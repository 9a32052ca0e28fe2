/*
 * Result of issuing an upload ticket: issued, too many pending, or invalid.
 */
namespace PririVel.Domain.Uploads;

public enum UploadTicketIssueOutcome
{
    Issued,
    TooManyPending,
    Invalid,
}
