/*
 * Error categories that a platform plan operation reports back to its caller.
 */
namespace PririVel.Application.Platform;

public enum PlatformPlanErrorCode
{
    NotFound = 0,
    Invalid = 1,
    Conflict = 2,
    NotManaged = 3,
}
