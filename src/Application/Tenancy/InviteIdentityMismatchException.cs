using System;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Raised when an invite is accepted by an account other than the one it was issued to. Carries no
/// tenant metadata so it cannot be used to derive it.
/// </summary>
public sealed class InviteIdentityMismatchException : InvalidOperationException
{
    /// <summary>
    /// The message deliberately names no tenant or role.
    /// </summary>
    public InviteIdentityMismatchException()
        : base("This invite was issued to a different account.")
    {
    }
}
