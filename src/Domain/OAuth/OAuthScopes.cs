/*
 * Maps each of two namespaces to a fixed scope list, then checks, looks up and normalizes scopes
 * against those lists. Every comparison is ordinal, so case and stray whitespace count unless
 * Normalize has trimmed them first. Normalize cleans raw input, and AreValidFor accepts only a
 * non-empty set drawn entirely from one namespace's list.
 */
namespace PririVel.Domain.OAuth;

// The two OAuth namespaces. A single token carries scopes from exactly one namespace, fixed at acquisition.
public static class OAuthScopes
{
    public const string EntrepreneurNamespace = "entrepreneur";
    public const string AccountantNamespace = "accountant";

    /// <summary>
    /// No scope appears under both keys, because each scope starts with its own namespace name, so
    /// NamespaceOf finds at most one match.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ByNamespace =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            [EntrepreneurNamespace] = new[]
            {
                "entrepreneur:companies:read",
                "entrepreneur:documents:read",
                "entrepreneur:bank:read",
                "entrepreneur:reconciliation:read",
                "entrepreneur:reconciliation:write",
                "entrepreneur:documents:upload",
                "entrepreneur:bank:upload",
                "entrepreneur:efatura:read",
                "entrepreneur:efatura:upload",
                "entrepreneur:efatura:write",
            },
            [AccountantNamespace] = new[]
            {
                "accountant:clients:read",
                "accountant:documents:read",
                "accountant:documents:write",
                "accountant:bank:read",
                "accountant:reconciliation:read",
                "accountant:reconciliation:write",
                "accountant:exports:read",
                "accountant:exports:create",
                "accountant:documents:upload",
                "accountant:bank:upload",
                "accountant:efatura:read",
                "accountant:efatura:upload",
                "accountant:efatura:write",
            },
        };

    public static bool IsKnownNamespace(string ns)
        => ns is not null && ByNamespace.ContainsKey(ns);

    /// <summary>
    /// An unknown namespace yields an empty list rather than an exception.
    /// </summary>
    public static IReadOnlyList<string> ForNamespace(string ns)
        => ByNamespace.TryGetValue(ns, out var scopes) ? scopes : Array.Empty<string>();

    /// <summary>
    /// Scans both lists, so "accountant:bank:read" gives "accountant"; a scope in neither list
    /// gives the default pair, whose key is null.
    /// </summary>
    public static string? NamespaceOf(string scope)
        => ByNamespace.FirstOrDefault(p => p.Value.Contains(scope, StringComparer.Ordinal)).Key;

    /// <summary>
    /// Fails on an empty collection, an unknown namespace or any scope outside that namespace's
    /// list; duplicate scopes still pass.
    /// </summary>
    public static bool AreValidFor(string ns, IReadOnlyCollection<string> scopes)
        => scopes.Count > 0
           && ByNamespace.TryGetValue(ns, out var allowed)
           && scopes.All(s => allowed.Contains(s, StringComparer.Ordinal));

    /// <summary>
    /// Drops null or blank entries, trims, dedupes and sorts ordinally, so [" b ", "a", "b", ""]
    /// becomes ["a", "b"].
    /// </summary>
    public static string[] Normalize(IEnumerable<string> scopes)
        => scopes.Where(s => !string.IsNullOrWhiteSpace(s))
                 .Select(s => s.Trim())
                 .Distinct(StringComparer.Ordinal)
                 .Order(StringComparer.Ordinal)
                 .ToArray();
}
