/*
 * Turns a free-form Portuguese question into one DocumentEvidenceSelectors value by normalizing it
 * and then peeling recognized fragments off a shared `remaining` string in a fixed order: explicit
 * dates, invoice number, ATCUD, month range, amount, issuer NIF, supplier. Each extractor replaces
 * what it consumed with a space through Cut, so later, looser patterns cannot re-read digits or
 * words already claimed. Free text is gathered from the surviving words, but only when no
 * structured selector was found. MentionsDocuments and AsksToSearch are separate yes/no checks
 * over the same normalization.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Assistant;

/// <summary>
/// Compiles a consultation question into typed document-search selectors with no Large Language Model.
///
/// A question such as "procura faturas deste mês, 8774/127, nif 123456789, emitidas por fornecedor x"
/// is reduced to filters: an issuer tax number, an invoice serial and number, a date range, an amount,
/// a supplier and readable text.
/// Nothing here creates, changes, exports or transmits anything.
/// </summary>
public static class AssistantDocumentQueryBuilder
{
    /// <summary>
    /// MaxTextLength caps the supplier and free-text selectors inside Clean; MaxTextTokens caps how
    /// many distinct free-text terms are kept.
    /// </summary>
    public const int MaxTextLength = 80;
    public const int MaxTextTokens = 6;

    private const string Number = @"\d{1,3}(?:[. ]\d{3})*(?:[.,]\d{1,2})?|\d+(?:[.,]\d{1,2})?";

    /// <summary>
    /// Every pattern here is lowercase and unaccented (e.g. "credito", "marco") and none uses
    /// IgnoreCase, so they only match text in that form.
    /// </summary>
    private static readonly Regex DocumentNoun = new(
        @"\b(fatura|faturas|documento|documentos|recibo|recibos|nota de credito|notas de credito|despesa|despesas|talao|taloes)\b",
        RegexOptions.Compiled);

    private static readonly Regex SearchVerb = new(
        @"\b(procura\w*|encontr\w*|localiz\w*|pesquis\w*|mostr\w*|existe\w*|ha|tem|temos|qual|quais|onde|vê|ve|ver|lista\w*|list\w*)\b",
        RegexOptions.Compiled);

    private static readonly Regex IsoDate = new(@"\b(\d{4})-(\d{2})-(\d{2})\b", RegexOptions.Compiled);
    private static readonly Regex PtDate = new(@"\b(\d{1,2})/(\d{1,2})/(\d{4})\b", RegexOptions.Compiled);

    private static readonly Regex MonthYear =
        new(
            @"\b(janeiro|fevereiro|marco|abril|maio|junho|julho|agosto|setembro|outubro|novembro|dezembro)(?:\s+de)?(?:\s+(20\d{2}))?\b",
            RegexOptions.Compiled);

    /// <summary>
    /// Eight lowercase letters or digits, a hyphen and up to eight digits, e.g. "abcd1234-56".
    /// </summary>
    private static readonly Regex Atcud = new(@"\b([a-z0-9]{8})-(\d{1,8})\b", RegexOptions.Compiled);
    private static readonly Regex AtcudCue = new(@"\batcud\b", RegexOptions.Compiled);

    /// <summary>
    /// Needs one or two short letter groups before the digits, e.g. "ft a 2024/15" or "fr
    /// 8774/127"; a bare "8774/127" does not match.
    /// </summary>
    private static readonly Regex InvoiceNumber = new(
        @"\b([a-z]{1,4}(?:\s?[a-z]{1,4})?\s?\d{1,6}[a-z0-9]*\s?/\s?\d{1,10})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Nine digits starting 1–9, optionally after "pt"; the lookarounds reject neighbouring digits,
    /// dots, commas or hyphens so pieces of amounts, dates or ATCUDs are not taken.
    /// </summary>
    private static readonly Regex Nif = new(@"(?<![\d.,-])(?:pt\s?)?([1-9]\d{8})(?![\d.,-])", RegexOptions.Compiled);

    /// <summary>
    /// An amount needs a cue: a leading €, a trailing €/eur/euros, or a preceding "valor"; each
    /// alternative captures its number in its own group (1, 2 or 3).
    /// </summary>
    private static readonly Regex Amount = new(
        @"(?:€\s*(\d{1,3}(?:[. ]\d{3})*(?:[.,]\d{1,2})?|\d+(?:[.,]\d{1,2})?)|" +
        @"(\d{1,3}(?:[. ]\d{3})*(?:[.,]\d{1,2})?|\d+(?:[.,]\d{1,2})?)\s*(?:€|eur\b|euros?\b)|" +
        @"\bvalor(?:\s+de)?\s+(\d{1,3}(?:[. ]\d{3})*(?:[.,]\d{1,2})?|\d+(?:[.,]\d{1,2})?))",
        RegexOptions.Compiled);

    /// <summary>
    /// The name is matched lazily (2 to 61 characters) and ends before a connective word, a digit,
    /// punctuation or the end, e.g. "empresa alfa lda com" gives "alfa lda".
    /// </summary>
    private static readonly Regex Supplier = new(
        @"\b(?:fornecedor|empresa|emitid[ao]s?\s+por)\s+([a-z0-9][a-z0-9&.\- ]{1,60}?)" +
        @"(?=\s+(?:com|de|em|no|na|nos|nas|do|da|nif|atcud|valor|datad\w*|emitid\w*|\d)\b|[,;?!]|\s*$)",
        RegexOptions.Compiled);

    /// <summary>
    /// First words that mark ordinary prose followed by a number rather than a series prefix.
    /// </summary>
    private static readonly HashSet<string> SeriesStopwords = new(StringComparer.Ordinal)
    {
        "de", "do", "da", "dos", "das", "em", "no", "na", "nos", "nas", "ao", "as", "os", "um", "uma", "ate",
        "por", "com", "dia", "mes"
    };

    /// <summary>
    /// Search verbs, document nouns, pronouns and cue words that carry no searchable meaning as
    /// free text.
    /// </summary>
    private static readonly HashSet<string> TextStopwords = new(StringComparer.Ordinal)
    {
        "procura", "procurar", "procure", "encontra", "encontrar", "localiza", "localizar", "pesquisa",
        "pesquisar", "mostra", "mostrar", "existe", "existem", "ha", "tem", "temos", "qual", "quais",
        "onde", "ver", "lista", "listar", "fatura", "faturas", "documento", "documentos", "recibo",
        "recibos", "despesa", "despesas", "nota", "notas", "credito", "este", "esta", "esse", "essa",
        "neste", "nesta", "deste", "desta", "destes", "destas", "dele", "dela", "cliente", "clientes",
        "para", "sobre", "com", "uma", "uns", "umas", "dos", "das", "nos", "nas", "por", "que", "como",
        "isto", "isso", "algum", "alguma", "alguns", "algumas", "todos", "todas", "meu", "minha", "de",
        "do", "da", "em", "no", "na", "um", "ou", "mais", "entre", "mes", "ano", "valor", "data",
        "nif", "atcud", "numero", "fornecedor", "empresa"
    };

    /// Whether the question mentions documents such as "faturas" or "documentos".
    public static bool MentionsDocuments(string? question)
    {
        return DocumentNoun.IsMatch(DeterministicAssistantIntentResolver.Normalize(question));
    }

    /// Whether the message asks to find, list, show or look up documents rather than act.
    public static bool AsksToSearch(string? question)
    {
        return SearchVerb.IsMatch(DeterministicAssistantIntentResolver.Normalize(question));
    }

    /// Builds the typed selectors from the question. Empty, too-short or stop-word-only input
    /// yields no textual selector rather than an unencumbered read of every document.
    public static DocumentEvidenceSelectors Build(string? question, DateTimeOffset nowLisbon)
    {
        var remaining = DeterministicAssistantIntentResolver.Normalize(question);

        // Dates go first so their slashes and digits cannot later be read as an invoice number,
        // NIF or amount.
        var (exactFrom, exactTo) = ExplicitDates(ref remaining);

        string? invoiceNumber = null;
        foreach (Match match in InvoiceNumber.Matches(remaining))
        {
            // A match whose first word is a common preposition such as "de" is prose followed by a
            // number, not a series, so matching is tried again just after that word, and otherwise
            // the next match is tried.
            var found = match;
            var first = found.Groups[1].Value.Split(' ')[0];
            // E.g. "de ft 12/3" matches as a whole with first word "de"; matching again right
            // after "de" yields "ft 12/3".
            if (SeriesStopwords.Contains(first)) { found = InvoiceNumber.Match(remaining, found.Index + first.Length); }
            if (!found.Success || SeriesStopwords.Contains(found.Groups[1].Value.Split(' ')[0])) { continue; }

            invoiceNumber = DocumentEvidenceNormalizer.InvoiceNumber(found.Groups[1].Value);
            // The loop breaks right after Cut because the other Match positions refer to the uncut
            // string.
            remaining = Cut(remaining, found);
            break;
        }

        string? atcud = null;
        // The cue is checked once, so the word anywhere in the question admits every candidate.
        var atcudWord = AtcudCue.IsMatch(remaining);
        foreach (Match match in Atcud.Matches(remaining))
        {
            if (!atcudWord)
            {
                // Without the word "atcud", a bare series-number pair is only read as an ATCUD
                // when its series holds both letters and digits.
                var series = match.Groups[1].Value;
                // E.g. "12345678-9" is skipped without the cue, while "abcd1234-9" is accepted.
                if (!series.Any(char.IsLetter) || !series.Any(char.IsDigit)) { continue; }
            }

            atcud = DocumentEvidenceNormalizer.Atcud(match.Value);
            remaining = Cut(remaining, match);
            break;
        }

        (DateOnly? from, DateOnly? to) window;
        // Explicit dates take precedence; month words are then not consumed.
        if (exactFrom is not null)
        {
            window = (exactFrom, exactTo);
        }
        else
        {
            window = MonthRange(ref remaining, nowLisbon);
        }

        // Only runs after dates, invoice numbers and ATCUDs are cut, so their digits cannot become
        // an amount.
        var amount = ParseAmount(ref remaining);

        string? issuerNif = null;
        var nif = Nif.Match(remaining);
        if (nif.Success)
        {
            issuerNif = DocumentEvidenceNormalizer.Nif(nif.Groups[1].Value);
            remaining = Cut(remaining, nif);
        }

        string? supplier = null;
        var named = Supplier.Match(remaining);
        if (named.Success)
        {
            supplier = Clean(named.Groups[1].Value);
            remaining = Cut(remaining, named);
        }

        string? text = null;
        // Free text is only a fallback: any structured selector suppresses it entirely.
        var structured = issuerNif is not null || atcud is not null || invoiceNumber is not null ||
                         window.from is not null || amount is not null || supplier is not null;
        if (!structured)
        {
            // Keeps runs of three or more letters/digits that are not stop words or pure numbers,
            // first six distinct in order; e.g. "procura documentos sobre gasoleo" gives
            // "gasoleo".
            var terms = Regex.Matches(remaining, "[a-z0-9]{3,}")
                .Select(m => m.Value)
                .Where(t => !TextStopwords.Contains(t) && !t.All(char.IsDigit))
                .Distinct(StringComparer.Ordinal)
                .Take(MaxTextTokens)
                .ToList();
            if (terms.Count > 0) { text = Clean(string.Join(' ', terms)); }
        }

        return new DocumentEvidenceSelectors(
            issuerNif,
            atcud,
            invoiceNumber,
            window.from,
            window.to,
            amount,
            supplier,
            text);
    }

    private static string? Clean(string value)
    {
        // Collapses whitespace; an empty result becomes null so no empty selector is produced, and
        // truncation is re-trimmed so no trailing space remains.
        var collapsed = Regex.Replace(value, @"\s+", " ").Trim();
        if (collapsed.Length == 0) { return null; }
        return collapsed.Length <= MaxTextLength ? collapsed : collapsed[..MaxTextLength].Trim();
    }

    /// <summary>
    /// Collects every valid ISO and day/month/year date; one date gives a single-day range, several
    /// give earliest to latest. Invalid dates such as 2024-02-30 are dropped from the range but
    /// still erased from the text.
    /// </summary>
    private static (DateOnly? From, DateOnly? To) ExplicitDates(ref string remaining)
    {
        var parsed = new List<DateOnly>();
        foreach (Match match in IsoDate.Matches(remaining))
        {
            if (DateOnly.TryParseExact(match.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                parsed.Add(date);
            }
        }

        remaining = IsoDate.Replace(remaining, " ");

        foreach (Match match in PtDate.Matches(remaining))
        {
            // Pads day and month so "3/4/2024" becomes "03/04/2024" and fits the exact format.
            var candidate = $"{int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture):D2}/" +
                            $"{int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture):D2}/{match.Groups[3].Value}";
            if (DateOnly.TryParseExact(candidate, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                parsed.Add(date);
            }
        }

        remaining = PtDate.Replace(remaining, " ");

        if (parsed.Count == 0) { return (null, null); }
        parsed.Sort();
        return (parsed[0], parsed[^1]);
    }

    private static (DateOnly? From, DateOnly? To) MonthRange(ref string remaining, DateTimeOffset nowLisbon)
    {
        var named = MonthYear.Match(remaining);
        if (named.Success)
        {
            var months = new[]
            {
                "janeiro", "fevereiro", "marco", "abril", "maio", "junho",
                "julho", "agosto", "setembro", "outubro", "novembro", "dezembro"
            };
            var month = Array.IndexOf(months, named.Groups[1].Value) + 1;
            // Without a year, a month later than the current one means last year: in March 2025,
            // "novembro" gives 2024 while "marco" gives 2025.
            var year = named.Groups[2].Success
                ? int.Parse(named.Groups[2].Value, CultureInfo.InvariantCulture)
                : (month > nowLisbon.Month ? nowLisbon.Year - 1 : nowLisbon.Year);

            remaining = Cut(remaining, named);
            var from = new DateOnly(year, month, 1);
            // Last day via next month minus one day, e.g. February 2024 ends on 2024-02-29.
            return (from, from.AddMonths(1).AddDays(-1));
        }

        // Used only when no month name matched; its match is cut just like a named month.
        var relative = DeterministicAssistantIntentResolver.RelativeMonth(remaining, nowLisbon);
        if (relative is null) { return (null, null); }

        remaining = Cut(remaining, relative.Value.Match);
        var start = new DateOnly(relative.Value.Year, relative.Value.Month, 1);
        return (start, start.AddMonths(1).AddDays(-1));
    }

    private static decimal? ParseAmount(ref string remaining)
    {
        var match = Amount.Match(remaining);
        if (!match.Success) { return null; }

        // Picks whichever alternative matched and drops grouping spaces, e.g. "1 234,50" becomes
        // "1234,50".
        var raw = (match.Groups[1].Success ? match.Groups[1].Value
            : match.Groups[2].Success ? match.Groups[2].Value
            : match.Groups[3].Value).Replace(" ", string.Empty);

        // Portuguese decimal notation ("2,50") wins over the thousands reading; without a comma,
        // a single dot followed by one or two digits is a decimal point, any other dot separates thousands.
        string invariant;
        if (raw.Contains(','))
        {
            // E.g. "1.234,50" becomes "1234.50".
            invariant = raw.Replace(".", string.Empty).Replace(',', '.');
        }
        else
        {
            // "12.5" stays a decimal; "1.234" (three digits after the dot) and "1.234.567" become
            // 1234 and 1234567.
            var dot = raw.Count(c => c == '.') == 1 && raw.Length - raw.IndexOf('.') - 1 is 1 or 2;
            invariant = dot ? raw : raw.Replace(".", string.Empty);
        }

        // Only a decimal point is allowed, no sign or grouping; on failure the amount stays in the
        // text uncut.
        if (!decimal.TryParse(invariant, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
        {
            return null;
        }
        // Out-of-range values also leave the text uncut.
        if (amount < 0 || amount > 99_999_999_999m) { return null; }

        remaining = Cut(remaining, match);
        return decimal.Round(amount, 2);
    }

    private static string Cut(string text, Match match)
    {
        // Inserting a space keeps the neighbouring words apart, so word boundaries still hold for
        // the later patterns.
        return text.Remove(match.Index, match.Length).Insert(match.Index, " ");
    }
}
