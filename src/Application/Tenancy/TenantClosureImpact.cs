namespace PririVel.Application.Tenancy;

/// <summary>Datos suficientes para explicar qué ocurrirá antes de cerrar una cuenta.</summary>
public sealed record TenantClosureImpact(
    int Members,
    int ClientsWithAccess,
    int FirmsWithAccess,
    DateTimeOffset? DirectSubscriptionEndsUtc,
    DateTimeOffset? AccountingSubscriptionEndsUtc,
    DateTimeOffset ReactivatableUntilUtc);
