/*
 * Assistant planning vocabulary: the intents a plan can carry, the tools it reads with, the scope
 * each read targets, the kind of answer returned, and why a request is unsupported. Intents, tools
 * and answer kinds are numbered independently. For example, PortfolioSummary is 12 as an intent,
 * 11 as the tool GetPortfolioSummary and 10 as an answer kind, so converting between these enums
 * must go by name or by an explicit mapping, never by integer.
 */
namespace PririVel.Domain.Assistant;

public enum AssistantPlanIntent
{
    PortfolioAttention = 0,
    ClientAttention = 1,
    ProcessingFailures = 2,
    OutstandingDocumentRequests = 3,
    ClientReadiness = 4,
    InvestigateClientReadiness = 5,
    FindClientDocuments = 6,
    ExplainFiscalRule = 7,
    InvestigateEFaturaDocuments = 8,
    InvestigateDocumentMovements = 9,
    ActSendDocumentReminder = 10,
    ActReprocessFailedDocuments = 11,
    PortfolioSummary = 12,
    PortfolioDocumentActivity = 13,
    PortfolioProcessingUsage = 14,
    ChainedClientReadiness = 15,
    PortfolioUserActivity = 16,
    InvestigateClientHistory = 17,
}

/// <summary>
/// Tools 9 and 10 propose actions, and every other tool is a Get, Search or Correlate read.
/// </summary>
public enum AssistantTool
{
    GetPortfolioAttention = 0,
    GetBusinessAttention = 1,
    GetProcessingFailures = 2,
    GetOutstandingDocumentRequests = 3,
    GetBusinessReadiness = 4,
    SearchAccountingKnowledge = 5,
    SearchClientDocumentEvidence = 6,
    CorrelateEFaturaWithDocuments = 7,
    CorrelateDocumentsWithBankMovements = 8,
    ProposeDocumentReminder = 9,
    ProposeReprocessFailedDocuments = 10,
    GetPortfolioSummary = 11,
    GetPortfolioDocumentActivity = 12,
    GetPortfolioProcessingUsage = 13,
    GetPortfolioUserActivity = 14,
    GetBusinessHistory = 15,
}

/// <summary>
/// Global is 0 and is therefore the default scope.
/// </summary>
public enum AssistantReadScope
{
    Global = 0,
    Portfolio = 1,
    SelectedClient = 2,
}

public enum AssistantAnswerKind
{
    PortfolioAttention = 0,
    BusinessAttention = 1,
    ProcessingFailures = 2,
    OutstandingDocumentRequests = 3,
    BusinessReadiness = 4,
    KnowledgeRule = 5,
    ClientInvestigation = 6,
    ClientDocuments = 7,
    ClientCorrelations = 8,
    ActionProposal = 9,
    PortfolioSummary = 10,
    DocumentActivity = 11,
    ProcessingUsage = 12,
    UserActivity = 13,
    ClientHistory = 14,
    Unsupported = 15,
    Capabilities = 16,
}

/// <summary>
/// None is 0, the default value.
/// </summary>
public enum AssistantUnsupportedReason
{
    None = 0,
    PortfolioReadiness = 1,
    UnreconciledSummary = 2,
    FiscalOrAccountingRule = 3,
    ClientDocuments = 4,
    ClientCorrelations = 5,
    ClientActions = 6,
    ClientHistory = 7,
    PortfolioInsights = 8,
    LoginActivity = 9,
    ActionNotUnderstood = 10,
    ProhibitedAction = 11,
    Unrecognized = 12,
}
