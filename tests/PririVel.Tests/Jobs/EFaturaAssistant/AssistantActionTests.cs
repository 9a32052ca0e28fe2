/*
 * Checks that an accounting firm's assistant acts on a client's missing documents only through a
 * confirmed, signed proposal. The client's e-Fatura file is imported through the firm's
 * relationship, and one document request is opened per imported row. The assistant is asked first
 * for a count of open requests, then for a reminder. The reminder proposal is confirmed three
 * times: with a tampered token, with the real token, and with the real token again. Only the real
 * token sends mail, and the repeat is skipped rather than mailed a second time.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Assistant;
using PririVel.Application.EFatura;
using PririVel.Application.Tenancy;
using PririVel.Domain.Assistant;
using PririVel.Domain.EFatura;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.EFaturaAssistant;

[Collection(DatabaseCollection.Name)]
public sealed class AssistantActionTests(AppFixture app)
{
    [Fact]
    public async Task AProposedReminderRunsOnlyWithItsSignedTokenAndMailsTheClientOnce()
    {
        var scenario = new Scenario(app);
        var (firmOwnerId, firmId, _, clientEmail, clientId, relationship) = await scenario.NewFirmWithOwnedClientAsync();
        var import = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaImportService>().ImportAsync(new EFaturaImportRequest
        {
            TenantId = clientId, UserId = firmOwnerId, AccountingRelationshipId = relationship.Id, AccountingTenantId = firmId,
            OriginalFileName = "efatura.csv", DeclaredContentType = "text/csv",
            Content = new MemoryStream(Scenario.EFaturaCsv(
                ("501234567 - Fornecedor Um Lda", "FT A/1 / ABCD1234-1", "2026-01-15", 123.00m, 23.00m),
                ("502345678 - Fornecedor Dois SA", "FT B/9 / EFGH5678-9", "2026-01-20", 61.50m, 11.50m))),
        }, CancellationToken.None));
        // The import is stored with its delegated provenance, so it records the relationship that
        // it came through.
        Assert.Equal(relationship.Id, (await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>()
            .GetDelegatedImportProvenanceAsync(Guid.Parse(import.ImportId!), CancellationToken.None)))!.AccountingRelationshipId);
        foreach (var row in (await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>().ListEFaturaRecordsAsync(
            new EFaturaRecordListFilter { TenantId = clientId }, CancellationToken.None))).Items)
        {
            // Each row gets its own request, so the two-row file leaves two open requests for the
            // one client.
            await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaDocumentRequestService>().CreateAsync(clientId, row.Id!.Value, relationship.Id, firmOwnerId, CancellationToken.None));
        }
        // Without a client in the request, the assistant answers from the firm's tenant across its
        // clients; here one client has both requests.
        Assert.StartsWith("1 cliente tem 2 pedidos de documentos por receber.", (await scenario.WithAsync(sp => sp.GetRequiredService<AssistantOrchestrator>().AnswerAsync(
            firmId, firmOwnerId, new AssistantRequest("Que pedidos de documentos continuam por receber?"), CancellationToken.None))).AnswerText);

        // Naming the client in the request is what makes the answer carry an action proposal
        // instead of only text.
        var answer = await scenario.WithAsync(sp => sp.GetRequiredService<AssistantOrchestrator>().AnswerAsync(
            firmId, firmOwnerId, new AssistantRequest("Lembre o cliente dos documentos em falta", clientId), CancellationToken.None));

        var proposal = answer.ActionProposal!;
        // The proposal's first group of affected entities holds the two open requests.
        Assert.Equal((AssistantActionType.SendDocumentReminder, 2), (proposal.Type, proposal.AffectedEntities[0].Count));
        const string reminder = "Documento pendente em Fiscal Records";
        // A mail to the client already exists, but it is not the reminder, so proposing alone
        // sends nothing.
        Assert.NotEqual(reminder, app.LastEmailTo(clientEmail)!["Subject"]!.GetValue<string>());
        var actions = (IServiceProvider sp) => sp.GetRequiredService<AccountingAssistantActionService>();
        var confirm = (string token) => scenario.WithAsync(sp => actions(sp).ConfirmAsync(firmId, firmOwnerId, proposal.ActionId, token, "https://app.example.pt", CancellationToken.None));
        // Replacing the token's last two characters must fail verification, and nothing is sent.
        Assert.Equal(AssistantActionStatus.Unauthorized, (await confirm(proposal.ProposalToken[..^2] + "AA")).Status);
        Assert.Equal(AssistantActionStatus.Succeeded, (await confirm(proposal.ProposalToken)).Status);
        Assert.Equal(reminder, app.LastEmailTo(clientEmail)!["Subject"]!.GetValue<string>());
        // The same valid token is accepted again, but every item is skipped with the
        // recently_reminded reason, so the client gets one reminder.
        var again = await confirm(proposal.ProposalToken);
        Assert.Equal((AssistantActionStatus.Skipped, "recently_reminded"), (again.Status, again.Items.Select(i => i.ReasonCode).Distinct().Single()));
    }
}
