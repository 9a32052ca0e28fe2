/*
 * Converts a stored file path to one relative to the files directory by cutting absolute paths
 * after the last marker segment; relative paths pass through with slashes normalized.
 */
namespace PririVel.Common.Files;

public static class StoredFilePath
{
    private const string Marker = "/financial-flow/files/";

    public static string ToRelative(string stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return string.Empty;
        var normalized = stored.Trim().Replace('\\', '/');
        if (!normalized.StartsWith('/'))
            return normalized;
        int i = normalized.LastIndexOf(Marker, StringComparison.Ordinal);
        // E.g. /srv/app/financial-flow/files/docs/a.pdf becomes docs/a.pdf; an absolute path
        // without the marker is returned unchanged.
        return i >= 0 ? normalized[(i + Marker.Length)..] : normalized;
    }
}
