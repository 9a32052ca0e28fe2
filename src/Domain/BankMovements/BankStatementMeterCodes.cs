/*
 * Defines the stored codes for capacity denials and how they are shown to clients. For turns a
 * denial into a stored code, ClientMessage turns a stored code into user-facing Portuguese text,
 * and TerminalAtSettlement lists a subset of the codes.
 */
namespace PririVel.Domain.BankMovements;

public static class BankStatementMeterCodes
{
    public const string ImportLimit = "limite_de_importacoes";
    public const string LineLimit   = "limite_de_linhas";
    public const string ClientQuota = "quota_cliente_esgotada";

    public const string ClientQuotaMessage =
        "A quota mensal de extratos do seu plano foi atingida.";
    public const string UnavailableMessage =
        "Neste momento não é possível importar mais extratos. Contacte a sua contabilidade.";

    /// <summary>
    /// Any string that is not a known code is returned unchanged.
    /// </summary>
    public static string ClientMessage(string stored) => stored switch
    {
        ClientQuota => ClientQuotaMessage,
        ImportLimit or LineLimit => UnavailableMessage,
        _ => stored
    };

    /// <summary>
    /// ImportLimitReached and NoPaidPeriod share ImportLimit; an unmapped denial gives null.
    /// </summary>
    public static string? For(BankStatementMeterDenial denial) => denial switch
    {
        BankStatementMeterDenial.ImportLimitReached => ImportLimit,
        BankStatementMeterDenial.NoPaidPeriod => ImportLimit,
        BankStatementMeterDenial.LineLimitReached => LineLimit,
        BankStatementMeterDenial.ClientQuotaReached => ClientQuota,
        _ => null
    };

    /// <summary>
    /// Contains LineLimit and ClientQuota but not ImportLimit.
    /// </summary>
    public static readonly string[] TerminalAtSettlement = { LineLimit, ClientQuota };
}
