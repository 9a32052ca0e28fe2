/*
 * Tests the assistant at two levels. The first level is the conversation service, which stores
 * each question and answer, replays a retried ask, and refuses a changed context or a user outside
 * the firm. The second is the orchestrator, which answers a single request directly. One test runs
 * the orchestrator in a separate host set to Gemini for both intent and narration. It checks the
 * provider calls and that the narrated text carries every fact. Another checks that a client
 * investigation still answers when its readiness source is unavailable.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Assistant;
using PririVel.Domain.Assistant;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.EFaturaAssistant;

[Collection(DatabaseCollection.Name)]
public sealed class AssistantTests(AppFixture app)
{
    [Fact]
    public async Task AConversationKeepsEachExchangeReplaysARetriedAskAndIsClosedToOutsiders()
    {
        var scenario = new Scenario(app);
        var (ownerId, firmId, clientId, _) = await scenario.NewFirmWithClientAsync();
        // Resolves the conversation service from whichever provider WithAsync passes in.
        var conversations = (IServiceProvider sp) => sp.GetRequiredService<AssistantConversationService>();
        // The conversation and client message ids are fresh here. The retry below sends this same
        // record, so both ids match.
        var ask = new AssistantConversationAsk(Guid.NewGuid(), Guid.NewGuid(), "Quantos clientes tenho?", null, null, null);

        var answer = await scenario.WithAsync(sp => conversations(sp).AskAsync(firmId, ownerId, ask, CancellationToken.None));

        // The default host answers the count question as an unnarrated portfolio summary. Its
        // first fact, 1, is the firm's single client.
        Assert.Equal((AssistantAnswerKind.PortfolioSummary, "1", false), (answer.Response.AnswerKind, answer.Response.Facts[0].Value, answer.Response.Telemetry.NarrationUsed));
        // The stored assistant message holds exactly the answer text.
        Assert.Equal(answer.Response.AnswerText, answer.AssistantMessage.Content);
        var retried = await scenario.WithAsync(sp => conversations(sp).AskAsync(firmId, ownerId, ask, CancellationToken.None));
        // Asking again with the same client message id replays the stored answer instead of adding
        // messages, so the assistant message id stays the same.
        Assert.Equal((true, answer.AssistantMessage.Id), (retried.Replayed, retried.AssistantMessage.Id));
        // A new client message id makes a new exchange, which gives the four alternating messages
        // checked next.
        await scenario.WithAsync(sp => conversations(sp).AskAsync(firmId, ownerId, ask with { ClientMessageId = Guid.NewGuid(), Question = "Que clientes precisam de atenção?" }, CancellationToken.None));
        var view = await scenario.WithAsync(sp => conversations(sp).GetAsync(firmId, ownerId, ask.ConversationId, null, null, CancellationToken.None));
        Assert.Equal([AssistantMessageRole.User, AssistantMessageRole.Assistant, AssistantMessageRole.User, AssistantMessageRole.Assistant], view.Messages.Select(m => m.Role));
        // The owner's list holds only this conversation.
        Assert.Equal(ask.ConversationId, Assert.Single((await scenario.WithAsync(sp => conversations(sp).ListAsync(firmId, ownerId, null, null, null, CancellationToken.None))).Items).Conversation.Id);

        // Reusing the conversation while switching it to the client's tenant is refused with
        // ContextChanged.
        var changed = await Assert.ThrowsAsync<AssistantConversationNotAvailableException>(() => scenario.WithAsync(sp =>
            conversations(sp).AskAsync(firmId, ownerId, ask with { ClientMessageId = Guid.NewGuid(), ClientTenantId = clientId }, CancellationToken.None)));
        Assert.Equal(AssistantConversationDenial.ContextChanged, changed.Reason);
        var (outsiderId, _) = await scenario.NewUserAsync();
        // A user outside the firm is refused with NotMember, even for a new conversation id.
        var outsider = await Assert.ThrowsAsync<AssistantConversationNotAvailableException>(() => scenario.WithAsync(sp =>
            conversations(sp).AskAsync(firmId, outsiderId, ask with { ConversationId = Guid.NewGuid() }, CancellationToken.None)));
        Assert.Equal(AssistantConversationDenial.NotMember, outsider.Reason);
        // After deletion the conversation can no longer be read.
        await scenario.WithAsync(async sp => { await conversations(sp).DeleteAsync(firmId, ownerId, ask.ConversationId, CancellationToken.None); return 0; });
        await Assert.ThrowsAsync<AssistantConversationNotAvailableException>(() => scenario.WithAsync(sp =>
            conversations(sp).GetAsync(firmId, ownerId, ask.ConversationId, null, null, CancellationToken.None)));
    }

    [Fact]
    public async Task WithGeminiTheStandInPlansTheQuestionAndNarratesTheGroundedFacts()
    {
        var scenario = new Scenario(app);
        var (ownerId, firmId, _, _) = await scenario.NewFirmWithClientAsync();
        // Both AI roles are switched to Gemini in a host built only for this test and disposed
        // with it.
        using var gemini = app.BuildHost(new Dictionary<string, string?>
        {
            ["Assistant:AI:IntentProvider"] = "Gemini",
            ["Assistant:AI:NarratorProvider"] = "Gemini",
        });
        await using var scope = gemini.Services.CreateAsyncScope();

        var answer = await scope.ServiceProvider.GetRequiredService<AssistantOrchestrator>().AnswerAsync(
            firmId, ownerId, new AssistantRequest("Que clientes precisam de atenção?"), CancellationToken.None);

        // There are two provider calls, matching the plan and the narration, and the answer is
        // narrated.
        Assert.Equal((AssistantAnswerKind.PortfolioAttention, 2, true), (answer.AnswerKind, answer.Telemetry.ProviderCalls, answer.Telemetry.NarrationUsed));
        Assert.True(answer.Telemetry.OutputTokens > 0);
        // The narrated text must contain each fact as "Label: Value".
        Assert.All(answer.Facts, fact => Assert.Contains($"{fact.Label}: {fact.Value}", answer.AnswerText));
        // A blank question is rejected with ArgumentException before any answer is built.
        await Assert.ThrowsAsync<ArgumentException>(() => scope.ServiceProvider.GetRequiredService<AssistantOrchestrator>().AnswerAsync(
            firmId, ownerId, new AssistantRequest(" "), CancellationToken.None));
    }

    [Fact]
    public async Task AnInvestigationWhoseReadinessStepFailsStillAnswersWithTheOtherSteps()
    {
        var scenario = new Scenario(app);
        var (ownerId, firmId, clientId, _) = await scenario.NewFirmWithClientAsync();

        var answer = await scenario.WithAsync(sp => sp.GetRequiredService<AssistantOrchestrator>().AnswerAsync(firmId, ownerId,
            new AssistantRequest("Porque é que este cliente não está pronto?", clientId, 2026, 13), CancellationToken.None));

        // The answer is still a client investigation but marked partial. The readiness step
        // appears in MissingInputs as source_unavailable:GetBusinessReadiness.
        Assert.Equal((AssistantAnswerKind.ClientInvestigation, true), (answer.AnswerKind, answer.Telemetry.PartialResult));
        Assert.Contains("source_unavailable:GetBusinessReadiness", answer.MissingInputs);
    }
}
