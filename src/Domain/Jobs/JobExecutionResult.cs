/*
 * Job outcome record; its error code and result reference default to null when omitted.
 */
namespace PririVel.Domain.Jobs;

public sealed record JobExecutionResult(JobOutcome Outcome, string ErrorCode = null, string ResultReference = null);
