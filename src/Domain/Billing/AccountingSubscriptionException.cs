using System;

namespace PririVel.Domain.Billing;

/// <summary>
/// Categorised subscription failure; <see cref="Code"/> tells callers what went wrong.
/// </summary>
public sealed class AccountingSubscriptionException : Exception
{
    public AccountingSubscriptionErrorCode Code { get; }

    /// <summary>
    /// The code travels separately from the message, so callers can branch on it without parsing
    /// text.
    /// </summary>
    public AccountingSubscriptionException(
        AccountingSubscriptionErrorCode code,
        string message) : base(message)
    {
        Code = code;
    }
}
