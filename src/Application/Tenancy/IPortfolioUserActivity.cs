using System.Collections.Generic;
using PririVel.Domain.Metering;

namespace PririVel.Application.Tenancy;

/// <summary>
/// One client's <see cref="UserUsageRow"/>, lifted to per-client scope for the
/// firm's cross-client view — kept beside the client's identity so the view
/// does not need a second lookup to label each row.
/// </summary>
/// <param name="ClientTenantId">The client's tenant id.</param>
/// <param name="ClientName">Client legal or display name.</param>
/// <param name="RelationshipId">Id of the relationship linking the client to the firm.</param>
/// <param name="Usage">The user's usage row.</param>
public sealed record ClientUserActivity(
    string ClientTenantId,
    string ClientName,
    string RelationshipId,
    UserUsageRow Usage);

/// <summary>
/// The firm's cross-client portfolio view of users' processing activity:
/// each client's <see cref="UserUsageRow"/> rows as a flat list, so the firm
/// can see who is consuming processing across the portfolio.
/// </summary>
/// <param name="Outcome">Outcome of the read.</param>
/// <param name="ClientsConsidered">Clients examined.</param>
/// <param name="UsersListed">Users enumerated across the considered clients.</param>
/// <param name="Rows">One entry per listed user.</param>
/// <param name="Truncated">Whether the client list was cut short.</param>
public sealed record PortfolioUserActivity(
    PortfolioUserActivityOutcome Outcome,
    int ClientsConsidered,
    int UsersListed,
    IReadOnlyList<ClientUserActivity> Rows,
    bool Truncated);
