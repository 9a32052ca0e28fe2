/*
 * Builds a monthly reconciliation summary for a tenant and renders it as Portuguese plain text.
 * RequestAsync and ComposeAsync both validate the request before they call the repository.
 * RequestAsync registers a job under a hash of the account selection, and ComposeAsync loads the
 * month's data and classifies each movement through the policy. Render takes the composed summary,
 * relies on ComposeAsync's priority ordering for its action list, and splits movements into a
 * completed set and an actionable set that drive every section.
 */
using System.Globalization;
using System.Text;
using PririVel.Abstractions.Application;
using PririVel.Domain.Reconciliation;
using PririVel.Abstractions.Persistence;

namespace PririVel.Application.Reconciliation;

/// <summary>
/// Has no mutable state of its own; the repository and policy are injected and only read.
/// </summary>
public sealed class MonthlyReconciliationSummaryService : IMonthlyReconciliationSummaryService
{
    private readonly IMonthlyReconciliationSummaryRepository _repository;
    private readonly MonthlyReconciliationSummaryPolicy _policy;

    public MonthlyReconciliationSummaryService(
        IMonthlyReconciliationSummaryRepository repository,
        MonthlyReconciliationSummaryPolicy policy)
    {
        _repository = repository;
        _policy = policy;
    }

    public Task<MonthlyReconciliationJob> RequestAsync(
        MonthlyReconciliationSummaryRequest request,
        CancellationToken ct)
    {
        ValidateRequest(request);
        // Builds an order-independent identity for the account selection. Duplicates are dropped
        // and IDs are sorted, then formatted as 32 hex digits without hyphens, so {B, A, A} and
        // {A, B} produce the same string and therefore the same hash.
        var identity = string.Join(
            ',',
            request.FinancialAccountIds
                .Distinct()
                .OrderBy(x => x)
                .Select(x => x.ToString("N")));
        // Lowercase hex SHA-256 of that identity, passed with the request to the repository as the
        // selection key.
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        return _repository.CreateOrGetActiveAsync(request, hash, ct);
    }

    public async Task<MonthlyReconciliationSummary> ComposeAsync(
        MonthlyReconciliationSummaryRequest request,
        CancellationToken ct)
    {
        // Validation runs before any repository access, so an invalid tenant, user or period never
        // reaches LoadAsync.
        ValidateRequest(request);
        var source = await _repository.LoadAsync(request, ct);
        // Each loaded movement is replaced by its policy classification and sorted by descending
        // Priority, then time, then transaction ID as a final tie-breaker, so equal priorities
        // keep a stable order. Render depends on this order for the action list. Accounts and
        // unmatched documents pass through unchanged.
        return new MonthlyReconciliationSummary
        {
            TenantName = source.TenantName,
            TenantNif = source.TenantNif,
            Year = source.Year,
            Month = source.Month,
            CutoffUtc = source.CutoffUtc,
            Accounts = source.Accounts,
            DocumentsWithoutMovement = source.DocumentsWithoutMovement,
            Movements = source.Movements
                .Select(_policy.Classify)
                .OrderByDescending(x => x.Priority)
                .ThenBy(x => x.OccurredAtUtc)
                .ThenBy(x => x.FinancialTransactionId)
                .ToArray()
        };
    }

    public string Render(MonthlyReconciliationSummary summary)
        => Render(summary, null);

    public string Render(
        MonthlyReconciliationSummary summary,
        MonthlyReconciliationNarrative? narrative)
    {
        // Amounts are formatted with pt-PT conventions, such as a comma as the decimal separator.
        // FindSystemTimeZoneById throws if the host has no Europe/Lisbon zone.
        var pt = CultureInfo.GetCultureInfo("pt-PT");
        var lisbon = TimeZoneInfo.FindSystemTimeZoneById("Europe/Lisbon");
        // The generation line and the cutoff line both print this value: the cutoff converted to
        // Lisbon local time, with its offset.
        var generatedAt = TimeZoneInfo.ConvertTime(summary.CutoffUtc, lisbon);
        var sb = new StringBuilder(4096);
        // Movements justified by exemption count as complete, both here and in the completed
        // section. Every other status is actionable, so the two sets together cover every movement
        // exactly once.
        var complete = summary.Movements.Count(x =>
            x.Status is MonthlyReconciliationStatus.Complete
                or MonthlyReconciliationStatus.JustifiedByExemption);
        var actionable = summary.Movements
            .Where(x => x.Status is not (MonthlyReconciliationStatus.Complete or MonthlyReconciliationStatus.JustifiedByExemption))
            .ToArray();
        sb.AppendLine("RESUMO MENSAL DE CONCILIAÇÃO");
        sb.AppendLine($"Entidade: {summary.TenantName}");
        if (!string.IsNullOrWhiteSpace(summary.TenantNif)) sb.AppendLine($"NIF: {summary.TenantNif}");
        sb.AppendLine($"Mês contabilístico: {summary.Year:D4}-{summary.Month:D2}");
        // An empty account list is printed as all accounts rather than as a blank.
        sb.AppendLine($"Contas incluídas: {(summary.Accounts.Count == 0 ? "Todas as contas" : string.Join("; ", summary.Accounts))}");
        sb.AppendLine($"Data/hora de geração (Europe/Lisbon): {generatedAt:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Data de corte: {generatedAt:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine("Este resumo reflete os dados existentes no Fiscal Records à data de corte.");
        // The null-conditional lets a missing narrative or a blank intro add nothing.
        if (!string.IsNullOrWhiteSpace(narrative?.ExecutiveIntro))
            sb.AppendLine(narrative.ExecutiveIntro);
        sb.AppendLine();
        sb.AppendLine("VISÃO GERAL");
        sb.AppendLine($"Movimentos contabilizados no mês: {summary.Movements.Count}");
        // Currencies are grouped case-insensitively, so EUR and eur share one line, labelled with
        // the casing seen first.
        foreach (var currency in summary.Movements.GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase).OrderBy(x => x.Key))
        {
            // Only a direction equal to outflow, ignoring case, counts as a debit; any other
            // value, null included, counts as a credit. Absolute values are summed, so the sign of
            // Amount never changes the column.
            var debit = currency.Where(x => string.Equals(x.Direction, "outflow", StringComparison.OrdinalIgnoreCase)).Sum(x => Math.Abs(x.Amount));
            var credit = currency.Where(x => !string.Equals(x.Direction, "outflow", StringComparison.OrdinalIgnoreCase)).Sum(x => Math.Abs(x.Amount));
            sb.AppendLine($"{currency.Key}: débitos {debit.ToString("N2", pt)}; créditos {credit.ToString("N2", pt)}.");
        }
        // Guards against division by zero when there are no movements. For example, 3 complete out
        // of 4 gives 75, printed as 75,0 under pt-PT.
        var rate = summary.Movements.Count == 0 ? 0 : 100m * complete / summary.Movements.Count;
        sb.AppendLine($"Conciliações completas dentro da cadeia disponível: {complete} ({rate.ToString("N1", pt)}%).");
        // Status groups are ordered by the highest Priority among their members, then by enum
        // value.
        foreach (var group in actionable.GroupBy(x => x.Status).OrderByDescending(x => x.Max(y => y.Priority)).ThenBy(x => x.Key))
            sb.AppendLine($"{StatusText(group.Key)}: {group.Count()}.");
        sb.AppendLine($"Documentos emitidos no mês sem movimento identificado no período: {summary.DocumentsWithoutMovement.Count}.");
        sb.AppendLine();
        sb.AppendLine("AÇÕES PRIORITÁRIAS");
        // The reassurance line appears only when there are no actionable movements and no
        // unmatched documents.
        if (actionable.Length == 0 && summary.DocumentsWithoutMovement.Count == 0)
            sb.AppendLine("Não foram identificadas pendências nas relações disponíveis. Confirme sempre o conjunto de dados antes do fecho.");
        foreach (var item in actionable)
            AppendMovement(sb, item, pt, true);
        // Unmatched documents follow the movements: largest total first, then earliest issue date,
        // then file ID.
        foreach (var item in summary.DocumentsWithoutMovement.OrderByDescending(x => x.TotalAmount).ThenBy(x => x.IssueDate).ThenBy(x => x.DocumentFileId))
        {
            sb.AppendLine($"Documento {DocumentName(item)}, emitido em {item.IssueDate:yyyy-MM-dd}, sem movimento identificado neste período. {MonthlyReconciliationSummaryPolicy.Action(item.Status)}");
        }
        sb.AppendLine();
        sb.AppendLine("PONTOS DE ATENÇÃO");
        sb.AppendLine("“Sem documento” não significa, por si só, documento em falta: podem existir salários, impostos, transferências internas, comissões ou movimentos ainda por classificar.");
        sb.AppendLine("“Documento sem movimento identificado” não significa necessariamente que não foi pago: o pagamento pode estar noutro mês, noutra conta ou fora dos dados importados.");
        sb.AppendLine("A conciliação bancária e a correspondência e-Fatura são verificações distintas.");
        sb.AppendLine();
        sb.AppendLine("CONCILIAÇÕES COMPLETAS");
        var completed = summary.Movements
            .Where(x => x.Status is MonthlyReconciliationStatus.Complete or MonthlyReconciliationStatus.JustifiedByExemption)
            .OrderBy(x => x.OccurredAtUtc).ThenBy(x => x.FinancialTransactionId)
            .ToArray();
        // Completed items are listed in chronological order and, unlike the priority section,
        // without a suggested action.
        if (completed.Length == 0) sb.AppendLine("Não existem conciliações completas dentro da cadeia disponível.");
        foreach (var item in completed) AppendMovement(sb, item, pt, false);
        sb.AppendLine();
        sb.AppendLine("PRÓXIMOS PASSOS");
        // Movement steps come before document steps. An ordinal Distinct keeps the first
        // occurrence, so identical action text is listed once.
        foreach (var step in actionable.Select(x => x.SuggestedAction)
            .Concat(summary.DocumentsWithoutMovement.Select(x => MonthlyReconciliationSummaryPolicy.Action(x.Status)))
            .Distinct(StringComparer.Ordinal))
            sb.AppendLine($"- {step}");
        sb.AppendLine();
        sb.AppendLine("NOTA FINAL");
        if (!string.IsNullOrWhiteSpace(narrative?.Closing))
            sb.AppendLine(narrative.Closing);
        sb.AppendLine("Este resumo não substitui a conferência contabilística nem constitui parecer fiscal. Reflete os dados existentes no Fiscal Records no momento da geração.");
        return sb.ToString();
    }

    private static void ValidateRequest(MonthlyReconciliationSummaryRequest request)
    {
        // Rejects blank tenant or user IDs, years outside 2000–9999 and months outside 1–12 with
        // InvalidOperationException.
        if (string.IsNullOrWhiteSpace(request.TenantId) || string.IsNullOrWhiteSpace(request.RequestedByUserId))
            throw new InvalidOperationException("Tenant e utilizador são obrigatórios.");
        if (request.Year is < 2000 or > 9999 || request.Month is < 1 or > 12)
            throw new InvalidOperationException("O período mensal é inválido.");
    }

    private static void AppendMovement(StringBuilder sb, MonthlyReconciliationMovement item, CultureInfo pt, bool includeAction)
    {
        var direction = string.Equals(item.Direction, "outflow", StringComparison.OrdinalIgnoreCase) ? "débito" : "crédito";
        // Allocations that resolve to the same document name are listed once.
        var documents = string.Join(", ", item.Allocations.Select(DocumentName).Distinct(StringComparer.Ordinal));
        sb.Append($"Movimento de {direction} de {Math.Abs(item.Amount).ToString("N2", pt)} {item.Currency}, registado em {item.OccurredAtUtc:yyyy-MM-dd} na conta {item.AccountName}.");
        // Allocated and remaining amounts are shown only when the movement has allocations;
        // otherwise the text goes straight to the status.
        if (item.Allocations.Count > 0)
            sb.Append($" Valor alocado neste movimento: {item.AllocatedAmount.ToString("N2", pt)} {item.Currency}; diferença ainda não alocada: {item.RemainingAmount.ToString("N2", pt)} {item.Currency}. Documentos: {documents}.");
        sb.Append($" Estado: {StatusText(item.Status)}.");
        // Set only by the priority section, so completed movements carry no action text.
        if (includeAction) sb.Append($" Ação sugerida: {item.SuggestedAction}");
        sb.AppendLine();
    }

    /// <summary>
    /// Falls back from file name to invoice number to ATCUD to a fixed placeholder; only null
    /// triggers each fallback.
    /// </summary>
    private static string DocumentName(MonthlyReconciliationAllocation item)
        => item.OriginalFileName ?? item.InvoiceNumber ?? item.Atcud ?? "documento sem identificação";

    private static string DocumentName(MonthlyReconciliationDocument item)
        => item.OriginalFileName ?? item.InvoiceNumber ?? item.Atcud ?? "documento sem identificação";

    /// <summary>
    /// Statuses not listed here, Complete among them, fall through to the default label.
    /// </summary>
    private static string StatusText(MonthlyReconciliationStatus status)
        => status switch
        {
            MonthlyReconciliationStatus.PartiallyAllocated => "parcialmente alocado",
            MonthlyReconciliationStatus.AmountDifference => "diferença de valor",
            MonthlyReconciliationStatus.MovementWithoutDocument => "movimento sem documento associado",
            MonthlyReconciliationStatus.DocumentWithoutEFatura => "documento sem correspondência e-Fatura",
            MonthlyReconciliationStatus.DocumentWithoutMovementInPeriod => "documento sem movimento identificado no período",
            MonthlyReconciliationStatus.JustifiedByExemption => "justificado por isenção aplicável",
            MonthlyReconciliationStatus.NotApplicableOrNeedsClassification => "não aplicável ou requer classificação",
            MonthlyReconciliationStatus.NeedsReview => "requer revisão",
            _ => "completo"
        };
}
