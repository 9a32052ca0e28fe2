/*
 * Models versioned billing plans and checks each version's limit map against a fixed schema chosen
 * by the plan audience. PlanVersionRecord holds one version's price, Stripe price ids and a map
 * from limit key to a nullable integer. PlanWithVersions picks the first published and the first
 * draft entry from its version list. PlanLimitSchema.Validate returns a list of Portuguese error
 * messages, which is empty when the map passes. PlanIdentity matches plan codes and Stripe price
 * ids against fixed patterns and normalises codes to trimmed lowercase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PririVel.Domain.Billing;

/// <summary>
/// Versão comercial de um plano, com preço e limites.
/// </summary>
public sealed record PlanVersionRecord(
    Guid Id,
    Guid PlanId,
    int Version,
    PlanVersionStatus Status,
    decimal? PriceAmount,
    string? Currency,
    string? StripePriceId,
    string? StripePriceIdAnnual,
    IReadOnlyDictionary<string, int?> Limits,
    string? Notes,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? PublishedUtc,
    DateTimeOffset? ArchivedUtc)
{
    /// <summary>
    /// Returns null both when the key is absent and when it is stored as null, so callers cannot
    /// tell these apart.
    /// </summary>
    public int? Limit(string key) =>
        Limits.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Only the monthly price id counts, so a version with only StripePriceIdAnnual set is not
    /// purchasable.
    /// </summary>
    public bool IsPurchasable => !string.IsNullOrWhiteSpace(StripePriceId);
}

/// <summary>Plano com versões e, se eligibility existir, os tenants elegíveis.</summary>
public sealed record PlanWithVersions(
    PlanRecord Plan,
    IReadOnlyList<PlanVersionRecord> Versions,
    IReadOnlyList<string> EligibleTenantIds)
{
    /// <summary>
    /// Takes the first Published entry in list order and ignores any later ones; null means no
    /// version is published.
    /// </summary>
    public PlanVersionRecord? Current =>
        Versions.FirstOrDefault(v => v.Status == PlanVersionStatus.Published);

    /// <summary>
    /// Takes the first Draft entry in list order, or null when there is none.
    /// </summary>
    public PlanVersionRecord? Draft =>
        Versions.FirstOrDefault(v => v.Status == PlanVersionStatus.Draft);
}

/// <summary>
/// Definição de um limite aceite por uma versão de plano.
/// </summary>
public sealed record PlanLimitDefinition(
    string Key,
    string Label,
    string Group,
    int Minimum,
    bool Required,
    string? Hint);

public static class PlanLimitSchema
{
    /// <summary>
    /// Returns true for every audience, whatever value is passed.
    /// </summary>
    public static bool IsManaged(PlanAudience audience) => true;

    /// <summary>
    /// Every audience other than AccountingFirm, EntrepreneurDirect included, gets the direct
    /// schema.
    /// </summary>
    public static IReadOnlyList<PlanLimitDefinition> For(PlanAudience audience) =>
        audience == PlanAudience.AccountingFirm ? AccountingFirmLimits : DirectLimits;

    public static IReadOnlyList<string> Validate(
        PlanAudience audience,
        IReadOnlyDictionary<string, int?> limits)
    {
        // Errors accumulate instead of stopping at the first one, so a single call reports every
        // problem.
        var errors = new List<string>();
        var schema = For(audience);
        // Rejects keys outside the audience's schema; for example, "invoice_soft" under
        // AccountingFirm adds "Limite desconhecido: invoice_soft.".
        foreach (var key in limits.Keys)
            if (schema.All(x => x.Key != key))
                errors.Add("Limite desconhecido: " + key + ".");

        foreach (var definition in schema)
        {
            // A failed lookup leaves value null, so a missing key and an explicit null are handled
            // the same way.
            limits.TryGetValue(definition.Key, out var value);
            if (value is null)
            {
                // An optional limit left null skips the range checks.
                if (definition.Required) errors.Add(definition.Label + " é obrigatório.");
                continue;
            }
            // The minimum is inclusive: user_hard = 0 fails because its minimum is 1, while 1
            // passes.
            if (value < definition.Minimum)
                errors.Add($"{definition.Label} tem de ser pelo menos {definition.Minimum}.");
            // A shared inclusive ceiling of 100,000,000 applies to every key.
            if (value > 100000000)
                errors.Add(definition.Label + " excede o máximo admitido.");
        }

        // The warning-versus-maximum check runs only for EntrepreneurDirect, even though other
        // non-firm audiences also get DirectLimits.
        if (audience == PlanAudience.EntrepreneurDirect)
        {
            foreach (var (soft, hard, label) in new[]
            {
                ("invoice_soft", "invoice_hard", "Faturas por mês"),
                ("reprocess_soft", "reprocess_hard", "Reprocessamentos"),
                ("user_soft", "user_hard", "Utilizadores")
            })
            {
                // Compares only when both values are present and non-null, and equal values pass;
                // for example, invoice_soft 500 with invoice_hard 400 adds an error.
                if (limits.TryGetValue(soft, out var s) && limits.TryGetValue(hard, out var h)
                    && s is not null && h is not null && s > h)
                    errors.Add(label + ": o aviso não pode ser superior ao máximo.");
            }
        }

        return errors;
    }

    /// <summary>
    /// In this schema only the two monthly credit keys are required.
    /// </summary>
    private static readonly PlanLimitDefinition[] AccountingFirmLimits =
    {
        new("max_active_clients", "Clientes ativos", "Capacidade", 0, false,
            "Vínculos ativos ou suspensos. Vazio = sem limite."),
        new("max_internal_users", "Equipa da contabilidade", "Capacidade", 1, false,
            "Membros da própria firma, owner incluído. Vazio = sem limite."),
        new("max_client_users", "Utilizadores dos clientes", "Capacidade", 0, false,
            "Memberships efetivas das empresas patrocinadas. Vazio = sem limite."),
        new("monthly_ingestion_credits", "Faturas por mês", "Volume mensal", 1, true,
            "Créditos de processamento por período pago."),
        new("monthly_reprocess_credits", "Reprocessamentos por mês", "Volume mensal", 0, true,
            "Créditos de reprocessamento por período pago."),
        new("monthly_bank_imports", "Importações bancárias por mês", "Volume mensal", 0, false,
            "Extratos aceites por período pago. Vazio = sem limite."),
        new("monthly_bank_lines", "Linhas bancárias por mês", "Volume mensal", 0, false,
            "Linhas faturáveis por período pago. Vazio = sem limite.")
    };

    /// <summary>
    /// Every key here is required; the rule that each warning value stays at or below its maximum
    /// is enforced in Validate, not here.
    /// </summary>
    private static readonly PlanLimitDefinition[] DirectLimits =
    {
        new("invoice_soft", "Faturas por mês (aviso)", "Faturas e reprocessamento", 0, true,
            "A partir daqui o cliente é avisado."),
        new("invoice_hard", "Faturas por mês (máximo)", "Faturas e reprocessamento", 0, true,
            "Limite duro por mês; nunca inferior ao aviso."),
        new("reprocess_soft", "Reprocessamentos (aviso)", "Faturas e reprocessamento", 0, true,
            "Aviso de reprocessamentos."),
        new("reprocess_hard", "Reprocessamentos (máximo)", "Faturas e reprocessamento", 0, true,
            "Limite duro; nunca inferior ao aviso."),
        new("user_soft", "Utilizadores (aviso)", "Utilizadores e empresas", 0, true,
            "Aviso de utilizadores."),
        new("user_hard", "Utilizadores (máximo)", "Utilizadores e empresas", 1, true,
            "Membros da empresa, owner incluído; nunca inferior ao aviso."),
        new("max_tenants", "Empresas que pode criar", "Utilizadores e empresas", 1, true,
            "Empresas criadas pelo mesmo utilizador."),
        new("bank_statement_imports_per_day", "Importações bancárias por dia", "Extratos bancários", 0, true,
            "Extratos aceites por dia."),
        new("bank_statement_lines_per_import", "Linhas por extrato", "Extratos bancários", 0, true,
            "Linhas aceites em cada extrato.")
    };
}

/// <summary>Validação de identidade de plano.</summary>
public static partial class PlanIdentity
{
    /// <summary>
    /// Starts with a lowercase letter or digit, followed by 1 to 63 lowercase letters, digits,
    /// underscores or hyphens, giving a total length of 2 to 64; uppercase input fails, so
    /// NormalizeCode should run first.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{1,63}$")]
    private static partial Regex CodePattern();

    /// <summary>
    /// Requires "price_" followed by at least eight ASCII letters or digits, with no upper length.
    /// </summary>
    [GeneratedRegex("^price_[A-Za-z0-9]{8,}$")]
    private static partial Regex StripePricePattern();

    public static bool IsValidCode(string? code) =>
        code is not null && CodePattern().IsMatch(code);

    public static bool IsValidStripePriceId(string? priceId) =>
        priceId is not null && StripePricePattern().IsMatch(priceId);

    /// <summary>
    /// Null becomes an empty string, which IsValidCode rejects; inner spaces and other characters
    /// are kept, so the result still needs validation. The invariant culture keeps lowercasing the
    /// same on every machine.
    /// </summary>
    public static string NormalizeCode(string? code) =>
        (code ?? string.Empty).Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
}
