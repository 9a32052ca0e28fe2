/*
 * Turns a company tax number and configured folder names into the root folder name used for the
 * Drive folder tree. NormalizeCompanyNif should run first, since ResolveAppRootName compares
 * segments against its normalized result. DriveFolderItem is a plain holder for a folder's id,
 * name and optional parent id.
 */
using System;
using System.Linq;
using PririVel.Common.Text;
using PririVel.Domain.Google;

namespace PririVel.Google.Drive;

public static class DriveFolderNaming
{
    public const string DefaultAppRootFolderName = "FiscalRecords";

    public static string NormalizeCompanyNif(string? companyNif)
    {
        var normalized = NifNormalizer.Normalize(companyNif);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidOperationException("Company NIF is required to configure Google Drive folders.");
        }

        return normalized;
    }

    /// <summary>
    /// Takes the first path segment of the connection's folder, then of the fallback, then the
    /// default. For example, "FiscalRecords/123456789" gives "FiscalRecords", but a connection
    /// value of "123456789/x" is skipped when the NIF is 123456789.
    /// </summary>
    public static string ResolveAppRootName(string? connectionRootFolderName, string? fallbackRootName, string normalizedNif)
    {
        if (!string.IsNullOrWhiteSpace(connectionRootFolderName))
        {
            var firstSegment = connectionRootFolderName
                .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstSegment)
                && !string.Equals(firstSegment, normalizedNif, StringComparison.Ordinal))
            {
                return firstSegment;
            }
        }

        // Unlike the connection value, a fallback segment equal to the NIF is still accepted.
        if (!string.IsNullOrWhiteSpace(fallbackRootName))
        {
            var firstSegment = fallbackRootName
                .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstSegment))
            {
                return firstSegment;
            }
        }

        return DefaultAppRootFolderName;
    }
}

public sealed class DriveFolderItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
}
