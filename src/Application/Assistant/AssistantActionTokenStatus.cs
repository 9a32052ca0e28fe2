/*
 * Validity verdicts for an assistant action token: usable, unparsable, wrongly signed, or expired.
 */
using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

public enum AssistantActionTokenStatus
{
    Valid = 0,
    Malformed = 1,
    InvalidSignature = 2,
    Expired = 3,
}
