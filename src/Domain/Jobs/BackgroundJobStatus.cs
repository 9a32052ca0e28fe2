/*
 * Job state names as lower-case string constants, inlined into callers at compile time.
 */
namespace PririVel.Domain.Jobs;

public static class BackgroundJobStatus
{
    public const string Pending = "pending";
    public const string Processing = "processing";
    public const string Completed = "completed";
    public const string Failed = "failed";
}
