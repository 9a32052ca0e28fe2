/*
 * Checks counterparty resolution on imported bank lines against the database. A tenant alias rule
 * is applied first, and otherwise a name is taken from a transfer description. A category supplied
 * with a movement sets its nature and confidence. Proposing the same alias twice returns the
 * existing pending proposal, and a blank canonical name is refused.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.BankMovements;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>The uploaded lines are classified and their counterparty resolved (a tenant alias first); a seen name becomes an alias proposal once.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class CounterpartyTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task UploadedLinesGetTheirCounterpartyAndClassAndANameIsProposedOnce()
    {
        var scenario = new Scenario(app);
        var (ownerId, _, tenantId, _) = await scenario.NewFirmWithClientAsync();
        // With a contains rule, a description that includes PADARIA CENTRAL resolves to the
        // display name Padaria Central, not the canonical one.
        await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementCounterpartyAliasRepository>().UpsertAsync(new BankMovementCounterpartyAliasRule
        {
            TenantId = tenantId,
            Pattern = "PADARIA CENTRAL",
            NormalizedPattern = BankStatementDescriptionNormalizer.NormalizePattern("PADARIA CENTRAL")!,
            DisplayCounterparty = "Padaria Central",
            CanonicalCounterparty = "padaria central lda",
            MatchType = "contains",
        }, Ct));

        // Rows are date;description;amount;balance with comma decimals, and each balance follows
        // from the previous one: 96,80 + 500,00 = 596,80, then 596,80 − 5,20 = 591,60.
        var (importId, lines) = await scenario.ImportStatementAsync(tenantId, ownerId,
            "2026-04-02;COMPRA 4321 PADARIA CENTRAL LISBOA;-3,20;96,80",
            "2026-04-03;TRF SEPA+ DE JOAO SILVA;500,00;596,80",
            "2026-04-04;COMISSAO MANUTENCAO CONTA;-5,20;591,60");
        Assert.Equal(["Padaria Central", "Joao Silva", null], lines.OrderBy(l => l.LineNo).Select(l => l.Origin));
        Assert.All(lines, l => Assert.Equal(("uncategorized", "unknown"), (l.AiCategory, l.AiNature)));

        // A category the extractor suggested decides the nature.
        var hinted = Scenario.Movement("2026-04-05", "PAGAMENTO EDP", -60m);
        hinted.AiCategory = "utilities_and_telecom";
        var (_, classified) = await scenario.IngestStatementAsync(tenantId, ownerId, null, hinted);
        // utilities_and_telecom yields operational_expense with confidence 0.70.
        Assert.Equal(("operational_expense", 0.70m), (classified[0].AiNature, classified[0].AiConfidence));

        var draft = new BankMovementCounterpartyAliasProposalDraft
        {
            TenantId = tenantId, SourceImportId = importId, SourceLineNo = 2,
            Pattern = "TRF SEPA+ DE JOAO SILVA", CanonicalCounterparty = "joao silva", Confidence = 0.9m,
        };
        var proposal = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementCounterpartyAliasProposalService>().TryProposeAsync(draft, Ct));
        var again = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementCounterpartyAliasProposalService>().TryProposeAsync(draft, Ct));
        // The repeat call returns the first proposal's id, still pending, so no second proposal is
        // made.
        Assert.Equal((proposal.Id, BankMovementCounterpartyAliasProposalReviewStatus.Pending), (again.Id, again.ReviewStatus));
        // Changing the shared draft to a blank canonical counterparty makes the next proposal fail
        // with InvalidOperationException.
        draft.CanonicalCounterparty = " ";
        await Assert.ThrowsAsync<InvalidOperationException>(() => scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementCounterpartyAliasProposalService>().TryProposeAsync(draft, Ct)));
    }
}
