/*
 * Groups invoice candidates into likely-duplicate sets in two passes: exact content-hash matches
 * first, then semantic matches on supplier key, amount, currency and issue date among the
 * candidates not already placed in a hash group. Each semantic bucket is split into maximal sets
 * in which no pair is proven to be different documents by its ATCUD or invoice-number keys. A
 * signature set shared across buckets keeps the same member set from being added twice. The
 * combined list is then sorted into a stable order for display.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

public static class InvoiceDuplicateGroupingPolicy
{
    public static IReadOnlyList<InvoiceDuplicateGroup> BuildGroups(IReadOnlyList<InvoiceDuplicateCandidate> candidates)
    {
        var groups = new List<InvoiceDuplicateGroup>();

        // Blank hashes are skipped, hashes are compared ordinally, and only hashes shared by two
        // or more candidates form a group.
        var provenDuplicateGroups = candidates
            .Where(c => !string.IsNullOrWhiteSpace(c.ContentSha256))
            .GroupBy(c => c.ContentSha256!, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => BuildGroup($"hash:{g.Key}", InvoiceDuplicateMatchType.ContentHash, g.ToList()))
            .ToList();

        groups.AddRange(provenDuplicateGroups);

        // Candidates already proven by hash are excluded from the semantic pass, so no candidate
        // lands in both kinds of group.
        var hashMemberIds = provenDuplicateGroups.SelectMany(g => g.Candidates).Select(c => c.Id).ToHashSet();

        // Semantic matching needs an amount and at least one supplier key, because every bucket
        // key is built from the amount plus a NIF or name key.
        var semanticPool = candidates
            .Where(c => !hashMemberIds.Contains(c.Id))
            .Where(c => c.TotalAmount.HasValue &&
                        (!string.IsNullOrWhiteSpace(c.SupplierNifKey) || !string.IsNullOrWhiteSpace(c.SupplierNameKey)))
            .ToList();

        groups.AddRange(BuildSemanticGroups(semanticPool));

        // Groups are sorted by the numeric value of the match type, then larger groups first, then
        // supplier display and key, which makes the output order repeatable.
        return groups
            .OrderBy(g => g.MatchType)
            .ThenByDescending(g => g.Candidates.Count)
            .ThenBy(g => g.SupplierDisplay, StringComparer.Ordinal)
            .ThenBy(g => g.GroupKey, StringComparer.Ordinal)
            .ToList();
    }

    private static IReadOnlyList<InvoiceDuplicateGroup> BuildSemanticGroups(List<InvoiceDuplicateCandidate> candidates)
    {
        var groups = new List<InvoiceDuplicateGroup>();
        // This set is shared by all buckets, so a member set reached through both a NIF bucket and
        // a name bucket is emitted once.
        var signatures = new HashSet<string>(StringComparer.Ordinal);
        var buckets = new Dictionary<string, List<InvoiceDuplicateCandidate>>(StringComparer.Ordinal);

        foreach (var candidate in candidates)
        {
            if (candidate.TotalAmount is null)
            {
                continue;
            }

            // A missing currency counts as EUR, and " eur" and "EUR" give the same key.
            var currency = (candidate.Currency ?? "EUR").Trim().ToUpperInvariant();
            // Two decimals make 12.5 and 12.50 share a key; the decimal separator follows the
            // current culture.
            var amount = candidate.TotalAmount.Value.ToString("0.00");

            // A candidate with both keys goes into two buckets, for example "nif|12.50|EUR|…" and
            // "name|12.50|EUR|…".
            if (!string.IsNullOrWhiteSpace(candidate.SupplierNifKey))
            {
                AddToBucket($"nif|{amount}|{currency}|{candidate.SupplierNifKey}", candidate, buckets);
            }

            if (!string.IsNullOrWhiteSpace(candidate.SupplierNameKey))
            {
                AddToBucket($"name|{amount}|{currency}|{candidate.SupplierNameKey}", candidate, buckets);
            }
        }

        foreach (var (_, rawCandidates) in buckets)
        {
            // Keeps one entry per Id, so a repeated input candidate cannot form a pair with
            // itself.
            var bucketCandidates = rawCandidates
                .GroupBy(c => c.Id)
                .Select(g => g.First())
                .ToList();

            if (bucketCandidates.Count < 2)
            {
                continue;
            }

            // When any member lacks a date, the dates cannot be compared, so the whole bucket is
            // matched without splitting by day.
            if (bucketCandidates.Any(c => c.IssueDate is null))
            {
                TryAddSemanticGroups(bucketCandidates, groups, signatures);
                continue;
            }

            // Otherwise the bucket is split by calendar day, and only days with at least two
            // invoices are matched.
            foreach (var dateBucket in bucketCandidates.GroupBy(c => c.IssueDate!.Value.Date).Where(g => g.Count() > 1).Select(g => g.ToList()))
            {
                TryAddSemanticGroups(dateBucket, groups, signatures);
            }
        }

        return groups;
    }

    private static void TryAddSemanticGroups(
        IReadOnlyList<InvoiceDuplicateCandidate> candidates,
        ICollection<InvoiceDuplicateGroup> groups,
        ISet<string> signatures)
    {
        if (candidates.Count < 2)
        {
            return;
        }

        foreach (var clique in BuildMaximalCompatibleGroups(candidates))
        {
            if (clique.Count < 2)
            {
                continue;
            }

            var signature = BuildGroupSignature(clique);
            // Add returns false when the same member set was already emitted from another bucket
            // or day.
            if (!signatures.Add(signature))
            {
                continue;
            }

            groups.Add(BuildGroup($"semantic:{signature}", InvoiceDuplicateMatchType.Semantic, clique));
        }
    }

    /// <summary>
    /// Builds one greedy set per starting candidate: indices are scanned in Id order and each one
    /// compatible with every current member is added. For A, B and C where only A and C conflict,
    /// start A gives {A,B}, start B gives {A,B} again (dropped by signature) and start C gives
    /// {B,C}.
    /// </summary>
    internal static IEnumerable<List<InvoiceDuplicateCandidate>> BuildMaximalCompatibleGroups(
        IReadOnlyList<InvoiceDuplicateCandidate> candidates)
    {
        // Sorting by Id makes the scan order, and so the resulting sets, independent of input
        // order.
        var ordered = candidates.OrderBy(c => c.Id).ToList();
        var n = ordered.Count;
        var compatible = new bool[n, n];

        for (var i = 0; i < n; i++)
        {
            compatible[i, i] = true;
            for (var j = i + 1; j < n; j++)
            {
                var ok = !AreProvenDifferentDocuments(ordered[i], ordered[j]);
                compatible[i, j] = ok;
                compatible[j, i] = ok;
            }
        }

        var results = new List<List<InvoiceDuplicateCandidate>>();
        var seenSignatures = new HashSet<string>(StringComparer.Ordinal);

        for (var start = 0; start < n; start++)
        {
            var included = new bool[n];
            included[start] = true;
            var members = new List<int> { start };

            for (var next = 0; next < n; next++)
            {
                if (included[next])
                {
                    continue;
                }

                var allCompatible = true;
                foreach (var member in members)
                {
                    if (!compatible[next, member])
                    {
                        allCompatible = false;
                        break;
                    }
                }

                if (allCompatible)
                {
                    included[next] = true;
                    members.Add(next);
                }
            }

            if (members.Count < 2)
            {
                continue;
            }

            var group = members.Select(i => ordered[i]).ToList();
            var signature = BuildGroupSignature(group);
            if (seenSignatures.Add(signature))
            {
                results.Add(group);
            }
        }

        return results;
    }

    /// <summary>
    /// Only keys present on both sides can prove a difference; missing data never does. A matching
    /// ATCUD overrides differing invoice numbers.
    /// </summary>
    internal static bool AreProvenDifferentDocuments(InvoiceDuplicateCandidate a, InvoiceDuplicateCandidate b)
    {
        var sameAtcud = AtcudsAreEquivalent(a.Atcud, b.Atcud) ||
                        (!string.IsNullOrWhiteSpace(a.AtcudKey) &&
                         string.Equals(a.AtcudKey, b.AtcudKey, StringComparison.Ordinal));

        // Both invoice-number keys are present and differ, and the ATCUDs do not match.
        if (!sameAtcud &&
            !string.IsNullOrWhiteSpace(a.InvoiceNumberKey) &&
            !string.IsNullOrWhiteSpace(b.InvoiceNumberKey) &&
            !string.Equals(a.InvoiceNumberKey, b.InvoiceNumberKey, StringComparison.Ordinal))
        {
            return true;
        }

        // Both ATCUD keys are present, yet neither the raw ATCUD nor the key matched.
        if (!string.IsNullOrWhiteSpace(a.AtcudKey) &&
            !string.IsNullOrWhiteSpace(b.AtcudKey) &&
            !sameAtcud)
        {
            return true;
        }

        return false;
    }

    internal static bool AtcudsAreEquivalent(string? a, string? b)
    {
        var left = SplitAtcud(a);
        var right = SplitAtcud(b);
        return left is not null && right is not null &&
               string.Equals(left.Value.Series, right.Value.Series, StringComparison.Ordinal) &&
               string.Equals(left.Value.Sequence, right.Value.Sequence, StringComparison.Ordinal);
    }

    /// <summary>
    /// Splits at the last dash into a normalized series and a numeric sequence without leading
    /// zeros, so "ABC12-0042" and "abc12-42" both give ("abc12", "42").
    /// </summary>
    private static (string Series, string Sequence)? SplitAtcud(string? atcud)
    {
        if (string.IsNullOrWhiteSpace(atcud))
        {
            return null;
        }

        var trimmed = atcud.Trim();
        var lastDash = trimmed.LastIndexOf('-');
        // There is no dash, the dash is first so there is no series, or the dash is last so there
        // is no sequence.
        if (lastDash <= 0 || lastDash == trimmed.Length - 1)
        {
            return null;
        }

        var series = NormalizeAlphaNumericKey(trimmed[..lastDash]);
        var sequenceRaw = trimmed[(lastDash + 1)..].Trim();
        // The sequence must be ASCII digits only; otherwise the value cannot be compared.
        if (series is null || sequenceRaw.Length == 0 || !sequenceRaw.All(char.IsAsciiDigit))
        {
            return null;
        }

        var sequence = sequenceRaw.TrimStart('0');
        // An all-zero sequence such as "000" becomes "0" instead of an empty string.
        return (series, sequence.Length == 0 ? "0" : sequence);
    }

    private static InvoiceDuplicateGroup BuildGroup(
        string groupKey,
        InvoiceDuplicateMatchType matchType,
        IReadOnlyList<InvoiceDuplicateCandidate> members)
    {
        // Members are deduplicated by Id and put newest first; undated members sort last because
        // they fall back to MinValue, and ties are broken by file name.
        var orderedMembers = members
            .GroupBy(c => c.Id)
            .Select(g => g.First())
            .OrderByDescending(c => c.IssueDate ?? DateTime.MinValue)
            .ThenBy(c => c.OriginalFileName, StringComparer.Ordinal)
            .ToList();

        // The summary amount and date come from the first member that has them in that order, and
        // the supplier display prefers a name over a NIF, staying null if neither is set.
        return new InvoiceDuplicateGroup
        {
            GroupKey = groupKey,
            MatchType = matchType,
            Candidates = orderedMembers,
            HasReconciledInvoice = orderedMembers.Any(c => c.IsReconciled),
            AllInvoicesReconciled = orderedMembers.All(c => c.IsReconciled),
            TotalAmount = orderedMembers.FirstOrDefault(c => c.TotalAmount.HasValue)?.TotalAmount,
            IssueDate = orderedMembers.FirstOrDefault(c => c.IssueDate.HasValue)?.IssueDate,
            SupplierDisplay = orderedMembers.Select(c => c.SupplierName).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
                              ?? orderedMembers.Select(c => c.SupplierNif).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
        };
    }

    /// <summary>
    /// The Ids are made distinct, sorted and joined with '|', so the same members give the same
    /// signature in any order.
    /// </summary>
    private static string BuildGroupSignature(IReadOnlyList<InvoiceDuplicateCandidate> candidates)
    {
        var ids = candidates.Select(c => c.Id).Distinct().OrderBy(id => id).ToArray();
        return string.Join('|', ids);
    }

    private static void AddToBucket(
        string key,
        InvoiceDuplicateCandidate candidate,
        IDictionary<string, List<InvoiceDuplicateCandidate>> buckets)
    {
        // Creates the bucket list the first time a key is seen.
        if (!buckets.TryGetValue(key, out var bucket))
        {
            bucket = [];
            buckets[key] = bucket;
        }

        bucket.Add(candidate);
    }

    /// <summary>
    /// Drops every non-letter, non-digit character and lowercases the rest, so "PT 123-45" becomes
    /// "pt12345"; null when nothing remains.
    /// </summary>
    public static string? NormalizeAlphaNumericKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var chars = value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray();
        return chars.Length == 0 ? null : new string(chars);
    }

    public static string? NormalizeSupplierNameKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Non-alphanumeric characters become spaces and runs of spaces collapse, so "Acme,  Lda."
        // becomes "acme lda".
        var chars = value.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ').ToArray();
        var normalized = string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }
}
