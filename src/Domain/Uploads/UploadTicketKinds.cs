namespace PririVel.Domain.Uploads;

// The kinds of upload a ticket can be issued for.
public static class UploadTicketKinds
{
    public const string Document = "document";
    public const string BankStatement = "bank_statement";
    public const string EFatura = "efatura";

    /// <summary>
    /// Comparison is exact and case-sensitive: "Document" or a null kind is invalid.
    /// </summary>
    public static bool IsValid(string kind) =>
        kind == Document || kind == BankStatement || kind == EFatura;
}
