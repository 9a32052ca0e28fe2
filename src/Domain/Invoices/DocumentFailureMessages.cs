namespace PririVel.Domain.Invoices;

/// <summary>Catalog of the stable diagnostic PREFIXES an
/// <c>ingest_failed</c> <c>error_message</c> may start with. They are keys that callers
/// branch on, so they MUST stay byte-stable. <see cref="ClientMessage"/> maps a stored value
/// to the end-user-facing text — the raw provider/HTTP detail must never be rendered to an
/// end user.</summary>
public static class DocumentFailureMessages
{
    public const string UnsupportedMimePrefix = "Unsupported MimeType:";
    public const string EmptyFilePrefix = "Empty file";
    public const string FileTooLargePrefix = "File too large";
    public const string DuplicateByHashPrefix = "Duplicate by content hash";
    public const string DuplicateByBusinessKeyPrefix = "Duplicate by business key";
    public const string BankStatementPrefix = "Bank statement detected in invoice flow";
    public const string UnsupportedDocTypePrefix = "Unsupported invoice document type";
    public const string NonJsonPrefix = "Extractor returned non-JSON content";

    /// <summary>A sponsored processing call was refused because the sponsored capacity is
    /// exhausted.</summary>
    public const string SponsoredCapacityExhausted = "sponsored_capacity_exhausted";

    /// <summary>The AI provider path could not serve this document. Clients map this to the
    /// calm auto-retry-pending message.</summary>
    public const string AiProviderUnavailable = "ai_provider_unavailable";

    /// <summary>Fallback message for a stored diagnostic that matches no known prefix.</summary>
    public const string Generic =
        "Não foi possível processar este documento. Tente enviá-lo novamente; se o problema persistir, contacte o suporte.";

    /// <summary>Maps a stored <c>error_message</c> to the end-user-facing text. Matching is
    /// PREFIX-based (<see cref="StringComparison.Ordinal"/>), not a substring <c>Contains</c>
    /// sweep. Returns <see langword="null"/> for a NULL/blank input; an unknown non-empty value
    /// maps to <see cref="Generic"/>.</summary>
    public static string? ClientMessage(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        // Leading whitespace in the stored value is ignored, but the prefix check itself stays
        // case-sensitive and ordinal.
        var value = stored.TrimStart();
        // The first matching prefix wins, so the order of Known matters if one prefix ever starts
        // another.
        foreach (var (prefix, message) in Known)
        {
            if (value.StartsWith(prefix, StringComparison.Ordinal))
            {
                return message;
            }
        }

        // Any non-blank value without a known prefix, including raw provider detail, falls back to
        // Generic so it is never shown.
        return Generic;
    }

    /// <summary>The diagnostic persisted on a provider outage (prefix + optional bounded
    /// provider reason), for operators only. The detail is trimmed and capped at 400 characters.</summary>
    public static string ProviderUnavailable(string? detail)
    {
        // A null or blank detail still yields "ai_provider_unavailable: ", which keeps the prefix
        // and so maps to the retry-pending message.
        var suffix = (detail ?? string.Empty).Trim();
        // Only the detail is capped; the stored value is at most the prefix length plus 2 plus 400
        // characters.
        if (suffix.Length > 400)
        {
            suffix = suffix[..400];
        }

        return AiProviderUnavailable + ": " + suffix;
    }

    /// <summary>
    /// Both duplicate prefixes map to the same text on purpose; a new prefix needs an entry here or
    /// it shows as Generic.
    /// </summary>
    private static readonly (string Prefix, string Message)[] Known =
    {
        (UnsupportedMimePrefix, "Formato de ficheiro não suportado. Envie o documento em PDF ou JPEG."),
        (EmptyFilePrefix, "O ficheiro está vazio. Envie-o novamente."),
        (FileTooLargePrefix, "O ficheiro excede o tamanho máximo permitido. Envie um ficheiro mais pequeno."),
        (DuplicateByHashPrefix, "Este documento já foi enviado anteriormente."),
        (DuplicateByBusinessKeyPrefix, "Este documento já foi enviado anteriormente."),
        (BankStatementPrefix, "Este ficheiro parece ser um extrato bancário. Envie-o na secção de extratos."),
        (UnsupportedDocTypePrefix, "Este ficheiro não parece ser uma fatura, um recibo ou uma nota de crédito."),
        (NonJsonPrefix, "Não foi possível ler o conteúdo do documento. Envie uma imagem mais nítida ou um PDF."),
        (SponsoredCapacityExhausted, "Neste momento não é possível processar mais documentos. Contacte a sua contabilidade."),
        (AiProviderUnavailable, "O processamento está temporariamente indisponível. O documento será processado automaticamente.")
    };
}
