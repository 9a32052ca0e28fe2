/*
 * Signals a tenant closure conflict; callers can also catch it as InvalidOperationException.
 */
namespace PririVel.Domain.Tenancy;

public sealed class TenantClosureConflictException : InvalidOperationException
{
    public TenantClosureConflictException(string message)
        : base(message)
    {
    }
}
