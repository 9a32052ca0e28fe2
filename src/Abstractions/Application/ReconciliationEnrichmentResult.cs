/*
 * Holds the per-movement result of a reconciliation enrichment run (its decisions and outcome
 * counters) and the webhook feature gate outcome. WithDecision appends a decision and returns the
 * same instance, so calls can chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Application;

public sealed class ReconciliationEnrichmentResult
{
    public Guid MovementLineId { get; set; }
    public Guid? InvoiceFileId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public IReadOnlyList<ReconciliationEnrichmentDecision> Decisions { get; set; } = Array.Empty<ReconciliationEnrichmentDecision>();

    public int AppliedCount { get; set; }
    public int SuggestedCount { get; set; }
    public int SkippedCount { get; set; }
    public int RemovedCount { get; set; }

    /// <summary>
    /// Copies Decisions into a new list before adding, so the caller's earlier list or the shared
    /// empty array is never changed. The counters are not updated here.
    /// </summary>
    public ReconciliationEnrichmentResult WithDecision(ReconciliationEnrichmentDecision decision)
    {
        var list = Decisions.ToList();
        list.Add(decision);
        Decisions = list;
        return this;
    }
}

/// <summary>
/// Outcome of the webhook feature gate: whether webhooks are allowed, whether a trial
/// grant is active, and the denial reason when they are not.
/// </summary>
public sealed class WebhookFeatureGateResult
{
    public bool Allowed { get; init; }
    public bool IsTrialActive { get; init; }
    public string? DenialReason { get; init; }

    public static WebhookFeatureGateResult Allow(bool isTrial = false) =>
        new() { Allowed = true, IsTrialActive = isTrial };

    /// <summary>
    /// Deny always leaves IsTrialActive false.
    /// </summary>
    public static WebhookFeatureGateResult Deny(string reason) =>
        new() { Allowed = false, DenialReason = reason };
}
