/*
 * Maps an exception thrown during a job run to an outcome and a fixed error code, and checks
 * stored error codes against a narrow pattern. Classify tests its arms top to bottom. A
 * non-transient NpgsqlException matches no later arm and ends as a retryable "unexpected_error".
 */
using System.Text.RegularExpressions;
using PririVel.Domain.Jobs;
using Npgsql;

namespace PririVel.Application.Jobs;

/// <summary>Classifies one execution failure into a deterministic finalisation outcome.</summary>
public static class JobFailureClassifier
{
    /// <summary>
    /// Matches 1 to 64 characters of lowercase ASCII letters, digits and underscores. For example,
    /// "storage_unavailable" passes, while "Timeout" fails on the capital letter.
    /// </summary>
    private static readonly Regex SafeCode = new("^[a-z0-9_]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Subtypes land in their base's arm: ArgumentNullException gives "invalid_job_context" and
    /// ObjectDisposedException gives "invalid_job_state". TimeoutException is reported as
    /// "database_unavailable" whatever threw it.
    /// </summary>
    public static JobExecutionResult Classify(Exception ex) => ex switch
    {
        NpgsqlException db when db.IsTransient => new JobExecutionResult(JobOutcome.RetryableFailure, "database_unavailable"),
        TimeoutException => new JobExecutionResult(JobOutcome.RetryableFailure, "database_unavailable"),
        IOException or UnauthorizedAccessException or HttpRequestException
            => new JobExecutionResult(JobOutcome.RetryableFailure, "storage_unavailable"),
        ArgumentException or InvalidDataException or FormatException or NotSupportedException
            => new JobExecutionResult(JobOutcome.PermanentFailure, "invalid_job_context"),
        InvalidOperationException => new JobExecutionResult(JobOutcome.PermanentFailure, "invalid_job_state"),
        _ => new JobExecutionResult(JobOutcome.RetryableFailure, "unexpected_error"),
    };

    /// <summary>Normalises a result code onto the safe allowlist; anything else stores <paramref name="fallback"/>.</summary>
    public static string SafeErrorCode(string? code, string fallback = "unspecified_error")
        => code is not null && SafeCode.IsMatch(code) ? code : fallback;
}
