/*
 * Tests the rule-based assistant planner on Portuguese questions at a fixed Lisbon time. Each
 * supported question must map to an intent and an ordered list of read tools. The resulting plan
 * must also pass AssistantPlanValidator with at most four reads. Unsupported questions return no
 * plan and a reason.
 */
using PririVel.Application.Assistant;
using PririVel.Domain.Assistant;

namespace PririVel.Tests.Assistant;

public class DeterministicAssistantPlannerTests
{
    /// <summary>
    /// This is 10:00 at UTC+1 on 15 October 2025, so month names are resolved against October 2025.
    /// </summary>
    private static readonly DateTimeOffset NowLisbon = new(2025, 10, 15, 10, 0, 0, TimeSpan.FromHours(1));

    /// <summary>
    /// The tools column is the expected Reads in order, joined by commas, so the chained and
    /// investigating intents also pin the order of their reads. The second readiness question shows
    /// that mentioning unprocessed documents leaves the plan unchanged. hasClient is true for the
    /// questions about "this client".
    /// </summary>
    [Theory]
    [InlineData("Quantos clientes eu tenho?", false, AssistantPlanIntent.PortfolioSummary, "GetPortfolioSummary")]
    [InlineData("Quem mais enviou faturas em setembro?", false, AssistantPlanIntent.PortfolioDocumentActivity, "GetPortfolioDocumentActivity")]
    [InlineData("Quais clientes com pedidos em aberto estão prontos para o fecho?", false, AssistantPlanIntent.ChainedClientReadiness, "GetOutstandingDocumentRequests,GetBusinessReadiness")]
    [InlineData("Porque é que este cliente não está pronto?", true, AssistantPlanIntent.InvestigateClientReadiness, "GetBusinessReadiness,GetOutstandingDocumentRequests,GetProcessingFailures")]
    [InlineData("Porque é que este cliente não está pronto, se os documentos não foram processados?", true, AssistantPlanIntent.InvestigateClientReadiness, "GetBusinessReadiness,GetOutstandingDocumentRequests,GetProcessingFailures")]
    [InlineData("Lembre o cliente dos documentos em falta.", true, AssistantPlanIntent.ActSendDocumentReminder, "ProposeDocumentReminder")]
    [InlineData("O que está pendente neste cliente?", true, AssistantPlanIntent.ClientAttention, "GetBusinessAttention")]
    [InlineData("Que pedidos de documentos continuam por receber?", false, AssistantPlanIntent.OutstandingDocumentRequests, "GetOutstandingDocumentRequests")]
    public void Questions_get_a_plan_the_validator_accepts(string question, bool hasClient, AssistantPlanIntent intent, string tools)
    {
        var decision = DeterministicAssistantPlanner.Plan(question, hasClient, NowLisbon);

        Assert.Equal(AssistantUnsupportedReason.None, decision.UnsupportedReason);
        Assert.Equal(intent, decision.Plan.Intent);
        Assert.Equal(tools, string.Join(",", decision.Plan.Reads.Select(r => r.Tool)));
        // A maxReads of 4 is above the three reads of the longest plan here.
        var (valid, rejection) = AssistantPlanValidator.Validate(decision.Plan, maxReads: 4, trustedFilters: true);
        Assert.Equal(AssistantPlanRejection.None, rejection);
        Assert.NotNull(valid);
    }

    [Fact]
    public void A_named_month_without_a_year_after_the_current_one_is_last_year()
    {
        // November comes after October, the current month at NowLisbon, so with no year given it
        // is placed in 2024 rather than in the coming November.
        var decision = DeterministicAssistantPlanner.Plan("Este cliente está pronto para o fecho de novembro?", true, NowLisbon);

        var read = Assert.Single(decision.Plan.Reads);
        Assert.Equal((AssistantTool.GetBusinessReadiness, 2024, 11), (read.Tool, read.EffectiveFilters.Year, read.EffectiveFilters.Month));
    }

    /// <summary>
    /// A negated reminder must give ActionNotUnderstood rather than a reminder plan, so the planner
    /// does not skip over the negation.
    /// </summary>
    [Theory]
    [InlineData("Pague a fatura do fornecedor", AssistantUnsupportedReason.ProhibitedAction)]
    [InlineData("Não lembre o cliente dos documentos em falta", AssistantUnsupportedReason.ActionNotUnderstood)]
    [InlineData("Que tempo faz amanhã?", AssistantUnsupportedReason.Unrecognized)]
    public void Questions_without_a_plan_carry_the_reason(string question, AssistantUnsupportedReason reason)
    {
        // hasClient is true here, so none of these refusals comes from a missing client.
        var decision = DeterministicAssistantPlanner.Plan(question, true, NowLisbon);

        Assert.Null(decision.Plan);
        Assert.Equal(reason, decision.UnsupportedReason);
    }
}
