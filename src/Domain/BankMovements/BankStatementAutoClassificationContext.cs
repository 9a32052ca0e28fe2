/*
 * Holds context for classification: the top category and tag names plus recent labelled examples.
 * All three lists default to empty arrays, and each example stores its tags as a JSON string
 * rather than a list.
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankStatementAutoClassificationContext
{
    public IReadOnlyList<string> TopCategories { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> TopTags { get; set; } = Array.Empty<string>();
    public IReadOnlyList<BankStatementAutoClassificationExample> RecentExamples { get; set; } = Array.Empty<BankStatementAutoClassificationExample>();
}

public sealed class BankStatementAutoClassificationExample
{
    public string? Description { get; set; }
    public string? Origin { get; set; }
    public string? MovType { get; set; }
    public string? Category { get; set; }
    public string? TagsJson { get; set; }
}
