/*
 * Marks deleted users by giving them an email address under a reserved domain.
 */
namespace PririVel.Domain.Identity;

public static class DeletedUserConvention
{
    public const string Domain = "deleted.invalid";

    public static string EmailFor(string userId)
        => $"deleted+{userId}@{Domain}";

    /// <summary>
    /// The suffix check ignores case, and a null email counts as not deleted.
    /// </summary>
    public static bool IsDeleted(string? email)
        => email is not null
            && email.EndsWith($"@{Domain}", StringComparison.OrdinalIgnoreCase);
}
