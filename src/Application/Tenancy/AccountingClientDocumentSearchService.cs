/*
 * Searches one active client's documents for evidence matching the given selectors, trying the
 * structured tier first and the lexical tier only as a fallback. After resolving the client, it
 * returns an empty result when no selector is set. Otherwise it clamps the limits, runs at most
 * one query per tier, and shapes the rows of the chosen tier through ClientDocumentEvidencePolicy.
 * The result reports truncation, the query count and the raw row count.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Result of a client document search. Structured evidence takes precedence
/// over lexical; the two tiers are never mixed.
/// </summary>
public sealed record ClientDocumentSearchResult(
    string? ClientTenantId,
    string? ClientName,
    IReadOnlyList<PririVel.Domain.Assistant.AssistantDocumentEvidence> Items,
    bool Truncated,
    int QueryCount,
    int Candidates
);

public class AccountingClientDocumentSearchService
{
    public const int MaxExcerptLength = 160;

    private readonly AccountingPortfolioService _portfolio;
    private readonly IInvoiceManagementRepository _invoices;

    public AccountingClientDocumentSearchService(
        AccountingPortfolioService portfolio,
        IInvoiceManagementRepository invoices
    )
    {
        _portfolio = portfolio;
        _invoices = invoices;
    }

    /// <summary>
    /// Null when the accounting↔client pairing is not active. No structured
    /// hits → lexical tier, at most <paramref name="maxEvidence"/> results.
    /// </summary>
    public virtual async Task<ClientDocumentSearchResult?> SearchAsync(
        string accountingTenantId,
        string actorUserId,
        string? clientTenantId,
        DocumentEvidenceSelectors selectors,
        int maxEvidence,
        int maxCandidates,
        CancellationToken ct
    )
    {
        // A null selectors argument throws before any client lookup.
        ArgumentNullException.ThrowIfNull(selectors);
        AccountingPortfolioClient? client = await _portfolio.GetActiveClientAsync(
                accountingTenantId,
                clientTenantId,
                actorUserId,
                ct
            )
            .ConfigureAwait(false);
        if (client?.ClientTenantId is null || client.Name is null)
        {
            return null;
        }

        // No selector means no repository call, so both counts are 0.
        if (!selectors.HasAny)
        {
            return new ClientDocumentSearchResult(
                client.ClientTenantId,
                client.Name,
                [],
                Truncated: false,
                0,
                0
            );
        }

        // For example, maxEvidence 0 and maxCandidates 0 become 1 and 1, so each query asks for at
        // least one row.
        maxEvidence = Math.Max(1, maxEvidence);
        maxCandidates = Math.Max(maxEvidence, maxCandidates);
        int queries = 0;

        IReadOnlyList<DocumentEvidenceCandidateRow> rows = [];
        // Stays Structured when neither query runs or the structured query alone returns rows.
        DocumentEvidenceTier tier = DocumentEvidenceTier.Structured;
        if (selectors.HasStructured)
        {
            rows = await _invoices
                .SearchEvidenceCandidatesAsync(
                    new DocumentEvidenceSearchCriteria(
                        client.ClientTenantId,
                        selectors,
                        DocumentEvidenceTier.Structured,
                        maxEvidence + 1 // +1 detects truncation cheaply
                    ),
                    ct
                )
                .ConfigureAwait(false);
            queries++;
        }

        // No structured match → lexical tier.
        if (rows.Count == 0 && selectors.HasText)
        {
            tier = DocumentEvidenceTier.Lexical;
            // This tier fetches up to maxCandidates, so with maxEvidence 5 and 12 lexical rows the
            // result is truncated and Candidates is 12.
            rows = await _invoices
                .SearchEvidenceCandidatesAsync(
                    new DocumentEvidenceSearchCriteria(
                        client.ClientTenantId,
                        selectors,
                        DocumentEvidenceTier.Lexical,
                        maxCandidates
                    ),
                    ct
                )
                .ConfigureAwait(false);
            queries++;
        }

        IReadOnlyList<PririVel.Domain.Assistant.AssistantDocumentEvidence> shaped =
            ClientDocumentEvidencePolicy.Shape(rows, selectors, tier, maxEvidence);
        // For the structured tier, the extra row requested above is what can push the count past
        // maxEvidence.
        bool truncated = rows.Count > maxEvidence;

        return new ClientDocumentSearchResult(
            client.ClientTenantId,
            client.Name,
            shaped,
            truncated,
            queries,
            rows.Count
        );
    }
}
