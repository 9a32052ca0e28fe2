using System.Collections.Generic;

namespace PririVel.Application.Tenancy;

/// <summary>
/// One client's document count over one calendar month,
/// as carried inside <see cref="PortfolioDocumentActivity.Top"/>.
/// </summary>
/// <param name="ClientTenantId">The client's tenant id.</param>
/// <param name="ClientName">Client legal or display name.</param>
/// <param name="RelationshipId">Id of the relationship linking the client to the firm.</param>
/// <param name="Documents">Documents counted over the month.</param>
public sealed record ClientDocumentCount(
    string ClientTenantId,
    string ClientName,
    string RelationshipId,
    int Documents);

/// <summary>
/// The firm's cross-client portfolio view of document processing for one
/// calendar month: the total documents processed across the clients the
/// calling firm manages, and a breakdown of who contributes what.
/// </summary>
/// <param name="Year">Calendar year.</param>
/// <param name="Month">Calendar month, 1–12.</param>
/// <param name="TotalDocuments">Documents processed across the firm's clients over the month.</param>
/// <param name="ClientsConsidered">Clients examined.</param>
/// <param name="ClientsWithDocuments">Of those, how many had at least one document.</param>
/// <param name="Top">Per-client breakdown.</param>
/// <param name="Truncated">Whether the client list was cut short.</param>
public sealed record PortfolioDocumentActivity(
    int Year,
    int Month,
    int TotalDocuments,
    int ClientsConsidered,
    int ClientsWithDocuments,
    IReadOnlyList<ClientDocumentCount> Top,
    bool Truncated);
