/*
 * Forwards every member to BankMovementClassificationCategories, giving the same lists and checks
 * under a second name. Categories and AllowedCategories return the same list instance, as do Tags
 * and AllowedTags, so callers get identical results whichever name they use.
 */
namespace PririVel.Domain.BankMovements;

public static class BankStatementClassificationCatalog
{
    public static IReadOnlyList<string> Categories => BankMovementClassificationCategories.AllowedCategories;
    public static IReadOnlyList<string> Tags => BankMovementClassificationCategories.AllowedTags;
    public static IReadOnlyList<string> AllowedCategories => BankMovementClassificationCategories.AllowedCategories;
    public static IReadOnlyList<string> AllowedTags => BankMovementClassificationCategories.AllowedTags;

    public static bool IsAllowedCategory(string? category)
        => BankMovementClassificationCategories.IsAllowedCategory(category);

    public static IReadOnlyList<string> FilterAllowedTags(IEnumerable<string>? tags)
        => BankMovementClassificationCategories.FilterAllowedTags(tags);

    public static string? NormalizeCategory(string? category)
        => BankMovementClassificationCategories.NormalizeCategory(category);
}
