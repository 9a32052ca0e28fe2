/*
 * Stores one usage row per model call, keyed by tenant, document, operation and attempt number.
 * Token counts, duration and success are copied from the snapshot; the provider is fixed to
 * "gemini", and the row is stamped with a new Id and the current UTC time.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Metering;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Metering;

public sealed class GeminiUsageRecorder : IGeminiUsageRecorder
{
    private readonly IGeminiUsageRepository _repository;
    private readonly ILogger<GeminiUsageRecorder> _logger;

    public GeminiUsageRecorder(IGeminiUsageRepository repository, ILogger<GeminiUsageRecorder> logger)
    { _repository = repository; _logger = logger; }

    /// <summary>
    /// Passes the caller's token straight to the repository. A cancellation surfaces to the caller,
    /// while every other failure returns normally.
    /// </summary>
    public async Task RecordAsync(string tenantId, Guid documentId, string operation, int attemptNumber,
        GeminiUsageSnapshot usage, CancellationToken ct)
    {
        // Metering is best-effort: a failed insert is logged by identifiers only
        // and never rethrown, except for cancellation.
        try
        {
            // The Id is a new Guid on each call, so recording the same attempt twice produces two
            // records. The error log carries identifiers only, never token counts or the model.
            await _repository.RecordAsync(new GeminiUsageRecord
            {
                Id = Guid.NewGuid(),
                TenantId = tenantId,
                DocumentId = documentId,
                Operation = operation,
                AttemptNumber = attemptNumber,
                Provider = "gemini",
                Model = usage.Model,
                InputTokens = usage.InputTokens,
                OutputTokens = usage.OutputTokens,
                ThinkingTokens = usage.ThinkingTokens,
                TotalTokens = usage.TotalTokens,
                DurationMs = usage.DurationMs,
                Success = usage.Success,
                ErrorCode = usage.ErrorCode,
                UsageSource = usage.UsageSource,
                OccurredUtc = DateTime.UtcNow,
            }, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        { _logger.LogError(ex, "Gemini usage metering write failed tenant={TenantId} documentId={DocumentId} operation={Operation} attempt={AttemptNumber}", tenantId, documentId, operation, attemptNumber); }
    }
}
