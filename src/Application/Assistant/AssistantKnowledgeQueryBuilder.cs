using System.Globalization;
using System.Text.RegularExpressions;
using PririVel.Domain.Knowledge;

namespace PririVel.Application.Assistant;

/// <summary>
/// Deterministic input for the AKG unknown fallback: derives the Portuguese Knowledge lookup from
/// the user's own prose instead of having an LLM author it. The topic is the meaningful content
/// words (numbers/stopwords removed) and the as-of date is the date the user named, else Lisbon
/// today. Exclusively PT.
/// </summary>
public static class AssistantKnowledgeQueryBuilder
{
    public const string Jurisdiction = "PT";

    private static readonly Regex Token = new("[a-z0-9]{3,}", RegexOptions.Compiled);
    private static readonly Regex IsoDate = new(@"\b(\d{4})-(\d{2})-(\d{2})\b", RegexOptions.Compiled);
    private static readonly Regex PtDate = new(@"\b(\d{1,2})/(\d{1,2})/(\d{4})\b", RegexOptions.Compiled);
    private static readonly Regex AnyYear = new(@"\b20\d{2}\b", RegexOptions.Compiled);
    private static readonly Regex MonthName = new(
        @"\b(janeiro|fevereiro|marco|abril|maio|junho|julho|agosto|setembro|outubro|novembro|dezembro)\b",
        RegexOptions.Compiled);

    // Generic, non-substantive Portuguese words; everything else a 3+ char token is a topic term.
    private static readonly HashSet<string> Stopwords = new(StringComparer.Ordinal)
    {
        "qual", "quais", "que", "como", "para", "sobre", "com", "uma", "uns", "umas", "dos", "das", "nos",
        "nas", "por", "este", "esta", "esse", "essa", "neste", "nesta", "isto", "isso", "caso", "casos",
        "regra", "regras", "fiscal", "fiscais", "lei", "legislacao", "aplica", "aplicam", "aplicar",
        "aplicavel", "aplicaveis", "existe", "existem", "tem", "ter", "ser", "sao", "fonte", "vigencia",
        "informacao", "falta", "devo", "posso", "quando", "onde",
    };

    /// <summary>
    /// Builds the lookup, or nothing when <paramref name="question"/> names a month or year without a
    /// full date, or has no topic terms (returned as missing clarification facts).
    /// </summary>
    public static (KnowledgeQuery? Query, IReadOnlyList<string> Missing) Build(string question, DateOnly todayLisbon)
    {
        var normalized = DeterministicAssistantIntentResolver.Normalize(question);

        // An ISO date wins over a dd/mm/yyyy one; only the first match of each pattern is tried,
        // so a second date in the question is ignored.
        var explicitDate = ExplicitDate(normalized);
        // A month or year without a full date means the user meant a specific period we cannot pin
        // down, so ask rather than silently using today.
        if (explicitDate is null && (MonthName.IsMatch(normalized) || AnyYear.IsMatch(normalized)))
        {
            return (null, new[] { "as_of_date" });
        }
        var asOf = explicitDate ?? todayLisbon;

        // Tokens are taken from the normalized text, so only lowercase ASCII letters and digits of
        // length 3 or more survive; "2024" would match but is dropped by the digit filter.
        var terms = Token.Matches(normalized)
            .Select(m => m.Value)
            .Where(w => !Stopwords.Contains(w) && !w.All(char.IsDigit))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (terms.Count == 0)
        {
            return (null, new[] { "topic" });
        }

        return (new KnowledgeQuery(
            Jurisdiction: Jurisdiction,
            AsOf: asOf,
            Domain: null,
            Keywords: terms), Array.Empty<string>());
    }

    private static DateOnly? ExplicitDate(string text)
    {
        var iso = IsoDate.Match(text);
        // A syntactically valid but impossible ISO date falls through to the dd/mm/yyyy check
        // instead of returning.
        if (iso.Success && DateOnly.TryParseExact(iso.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var isoDate))
        {
            return isoDate;
        }

        var pt = PtDate.Match(text);
        if (pt.Success)
        {
            // Day and month are zero-padded so "1/3/2024" parses as "01/03/2024" against the fixed
            // dd/MM/yyyy format; an impossible date such as 31/02 fails TryParseExact and yields
            // null.
            var day = int.Parse(pt.Groups[1].Value, CultureInfo.InvariantCulture);
            var month = int.Parse(pt.Groups[2].Value, CultureInfo.InvariantCulture);
            var year = pt.Groups[3].Value;
            if (DateOnly.TryParseExact($"{day:D2}/{month:D2}/{year}", "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ptDate))
            {
                return ptDate;
            }
        }
        return null;
    }
}
