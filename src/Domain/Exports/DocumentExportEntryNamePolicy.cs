/*
 * Builds one export entry name per document source, in input order. Each name is sanitized into a
 * single .pdf file name of at most 120 characters, and a name that collides, ignoring case, with
 * an earlier one gets a numeric suffix.
 */
using System.Text;

namespace PririVel.Domain.Exports;

public static class DocumentExportEntryNamePolicy
{
    /// <summary>
    /// Total length cap for a sanitized name, including the four-character ".pdf" ending.
    /// </summary>
    private const int MaxLength = 120;

    public static IReadOnlyList<string> Build(IReadOnlyList<DocumentExportSource> sources)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>(sources.Count);
        foreach (var source in sources)
        {
            var valid = Sanitize(source.OriginalFileName, source.DocumentFileId);
            var candidate = valid;
            var suffix = 1;
            // Duplicates get -2, -3 and so on, always built from the sanitized name; e.g. inputs
            // "A.pdf" and "a.pdf" yield "A.pdf" then "a-2.pdf".
            while (!used.Add(candidate))
            {
                var extension = Path.GetExtension(valid);
                candidate = $"{Path.GetFileNameWithoutExtension(valid)}-{++suffix}{extension}";
            }
            names.Add(candidate);
        }
        return names;
    }

    internal static string Sanitize(string original, Guid fallbackId)
    {
        // Backslashes become slashes first so Path.GetFileName strips folder parts on any
        // platform; a null name is treated as empty.
        var basename = Path.GetFileName((original ?? string.Empty).Replace('\\', '/'));
        var clean = new StringBuilder(basename.Length);
        foreach (var ch in basename)
            clean.Append(char.IsControl(ch) || ch is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : ch);
        // The original extension is dropped and dots and spaces are trimmed, so every name ends in
        // ".pdf" whatever the source type.
        var stem = Path.GetFileNameWithoutExtension(clean.ToString().Trim().Trim('.')).Trim().Trim('.');
        // An empty stem, e.g. from "..." or a null name, falls back to a name built from the
        // document id without hyphens.
        if (stem.Length == 0) stem = $"documento-{fallbackId:N}";
        // Cutting the stem to 116 characters keeps the name within MaxLength once ".pdf" is
        // appended.
        if (stem.Length > MaxLength - 4) stem = stem[..(MaxLength - 4)];
        return stem + ".pdf";
    }
}
