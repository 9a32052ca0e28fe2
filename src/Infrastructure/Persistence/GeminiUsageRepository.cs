/*
 * Writes one row per Gemini call into metrics.gemini_usage and reads back aggregate summaries for
 * a time window, for one tenant within a window, or for a single document. All three summary
 * methods run the same SELECT and differ only in the WHERE tail they append. The usage-source enum
 * is turned into lowercase text before insert. No method here opens, commits or disposes the
 * connection, so the caller must have the unit of work ready before calling.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Metering;
using Dapper; 
namespace PririVel.Infrastructure.Persistence
{
    /// <summary>
    /// Telemetry persistence for Gemini usage records (metrics.gemini_usage).
    ///
    /// Reads and writes run on the unit of work's connection and
    /// active transaction.
    /// </summary>
    public sealed class GeminiUsageRepository : IGeminiUsageRepository
        {
            /// <summary>
            /// Connection and Transaction are read from the unit of work on each call, so a
            /// transaction begun after this repository was built is still joined.
            /// </summary>
            private readonly IUnitOfWork _uow;

            // Single point of truth for the aggregate select. Summary
            // queries append a WHERE tail filtering by time range,
            // tenant or document.
            private const string SummarySelectSql =
            @"SELECT
                COUNT(*)::int                                          AS Calls,
                COUNT(*) FILTER (WHERE success)::int                   AS SuccessfulCalls,
                COUNT(*) FILTER (WHERE NOT success)::int                AS FailedCalls,
                SUM(input_tokens)::bigint                               AS InputTokens,
                SUM(output_tokens)::bigint                              AS OutputTokens,
                SUM(thinking_tokens)::bigint                            AS ThinkingTokens,
                SUM(total_tokens)::bigint                               AS TotalTokens,
                AVG(duration_ms)::float8                                AS AverageDurationMs
            FROM metrics.gemini_usage";

            public GeminiUsageRepository(IUnitOfWork uow)
            {
                _uow = uow;
            }

            /// <summary>
            /// The Task&lt;int&gt; from ExecuteAsync is returned as a plain Task, so the
            /// affected-row count is dropped and the insert is not awaited here.
            /// </summary>
            public Task RecordAsync(GeminiUsageRecord record, CancellationToken ct)
            {
                // created_utc comes from the database's now(), so it records insert time, while
                // occurred_utc keeps the caller's time of the call itself.
                const string sql =
                @"INSERT INTO metrics.gemini_usage (
                    id, tenant_id, document_id,
                    operation, attempt_number,
                    provider, model,
                    input_tokens, output_tokens, thinking_tokens, total_tokens,
                    duration_ms,
                    success, error_code,
                    usage_source,
                    occurred_utc, created_utc
                )
                VALUES (
                    @Id, @TenantId, @DocumentId,
                    @Operation, @AttemptNumber,
                    @Provider, @Model,
                    @InputTokens, @OutputTokens, @ThinkingTokens, @TotalTokens,
                    @DurationMs,
                    @Success, @ErrorCode,
                    @UsageSource,
                    @OccurredUtc, now()
                );";

                // The anonymous object's property names must match the @ parameters.
                // MapUsageSource runs before the query starts, so an unknown enum value throws
                // ArgumentOutOfRangeException from this call rather than from the returned task.
                return _uow.Connection.ExecuteAsync(
                    new CommandDefinition(
                        sql,
                        new
                        {
                            record.Id,
                            record.TenantId,
                            record.DocumentId,
                            record.Operation,
                            record.AttemptNumber,
                            record.Provider,
                            record.Model,
                            record.InputTokens,
                            record.OutputTokens,
                            record.ThinkingTokens,
                            record.TotalTokens,
                            record.DurationMs,
                            record.Success,
                            record.ErrorCode,
                            UsageSource = MapUsageSource(record.UsageSource),
                            record.OccurredUtc
                        },
                        transaction: _uow.Transaction,
                        cancellationToken: ct));
            }

            /// <summary>
            /// The window is half-open, [fromUtc, toUtc). A row stamped exactly 01:00 is counted in
            /// 01:00–02:00 and not in 00:00–01:00, so adjacent windows never count a row twice.
            /// </summary>
            public Task<GeminiUsageSummary> GetSummaryAsync(
                DateTime fromUtc,
                DateTime toUtc,
                CancellationToken ct)
            {
                // An aggregate with no GROUP BY always yields exactly one row, so QuerySingleAsync
                // does not throw on an empty window. Calls are then 0, while the SUM and AVG
                // columns come back NULL.
                return _uow.Connection.QuerySingleAsync<GeminiUsageSummary>(
                    new CommandDefinition(
                        SummarySelectSql
                        + " WHERE occurred_utc >= @FromUtc"
                        + " AND occurred_utc < @ToUtc;",
                        new { FromUtc = fromUtc, ToUtc = toUtc },
                        transaction: _uow.Transaction,
                        cancellationToken: ct));
            }

            /// <summary>
            /// tenant_id is compared with =, so a null tenantId matches no rows and gives the
            /// zero-count row.
            /// </summary>
            public Task<GeminiUsageSummary> GetSummaryForTenantAsync(
                string tenantId,
                DateTime fromUtc,
                DateTime toUtc,
                CancellationToken ct)
            {
                return _uow.Connection.QuerySingleAsync<GeminiUsageSummary>(
                    new CommandDefinition(
                        SummarySelectSql
                        + " WHERE tenant_id = @TenantId"
                        + " AND occurred_utc >= @FromUtc"
                        + " AND occurred_utc < @ToUtc;",
                        new { TenantId = tenantId, FromUtc = fromUtc, ToUtc = toUtc },
                        transaction: _uow.Transaction,
                        cancellationToken: ct));
            }

            /// <summary>
            /// Has no time bound and no attempt_number filter, so every row ever recorded for the
            /// document is counted, retries included.
            /// </summary>
            public Task<GeminiUsageSummary> GetSummaryForDocumentAsync(
                Guid documentId,
                CancellationToken ct)
            {
                return _uow.Connection.QuerySingleAsync<GeminiUsageSummary>(
                    new CommandDefinition(
                        SummarySelectSql
                        + " WHERE document_id = @DocumentId;",
                        new { DocumentId = documentId },
                        transaction: _uow.Transaction,
                        cancellationToken: ct));
            }

            /// <summary>
            /// Yields the text stored in usage_source. Any other value, including an integer cast
            /// to the enum, throws.
            /// </summary>
            private static string MapUsageSource(GeminiUsageSource source)
                => source switch
                {
                    GeminiUsageSource.ProviderReported => "provider_reported",
                    GeminiUsageSource.Estimated => "estimated",
                    _ => throw new ArgumentOutOfRangeException(nameof(source), source, null)
                };
        }
}
