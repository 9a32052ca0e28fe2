/*
 * Decides which uploaded files qualify for a delivery PDF and where that PDF is stored, and
 * defines the work item used to produce it.
 */
using System;

namespace PririVel.Domain.Invoices;

public static class DeliveryPdfPolicy
{
    public const string ContentType = "application/pdf";

    public static bool IsEligible(InvoiceFileSource source, string? canonicalContentType)
    {
        // Only upload sources with a JPEG or PNG content type qualify, compared
        // case-insensitively. A null type or any other source returns false.
        return source == InvoiceFileSource.upload
            && (
                string.Equals(canonicalContentType, "image/jpeg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(canonicalContentType, "image/png", StringComparison.OrdinalIgnoreCase));
    }

    public static string BuildRelativePath(string safeTenantId, string safeUserId, Guid documentId)
    {
        // The N format writes the id as 32 hex digits without hyphens, giving tenant/user/id.pdf.
        return $"{safeTenantId}/{safeUserId}/{documentId:N}.pdf";
    }
}

public sealed record DeliveryPdfWorkItem(
    Guid DocumentFileId,
    string TenantId,
    string UserId,
    string FileLocalPath,
    int AttemptCount);
