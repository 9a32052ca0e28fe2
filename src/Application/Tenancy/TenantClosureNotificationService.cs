/*
 * Sends closure, reminder, reactivation and closed-firm e-mails to a tenant's owners, admins and
 * managers. Each public method supplies a subject and a body builder to SendAsync. SendAsync lists
 * the recipients, loads the tenant, renders the HTML once and mails each address in turn. Tenant
 * names are HTML-encoded, and an optional sign-in paragraph is built from configuration. Failures
 * other than cancellation are logged as warnings and swallowed, so callers never see an exception
 * from a failed lookup or send.
 */
using System.Net;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Tenancy;

/// <summary>E-mails the members of a tenant about a closure or its reactivation, and warns a client when its
/// firm closes an audited account. Best-effort: a dead mailbox never fails the operation being reported.</summary>
public sealed class TenantClosureNotificationService
{
    private readonly ITenantRepository _tenants;
    private readonly ITenantUserRepository _tenantUsers;
    /// <summary>
    /// A factory called at most once per SendAsync, and only after recipients and the tenant are
    /// known, so no sender is created when nothing will be sent.
    /// </summary>
    private readonly Func<IEmailSender> _emailSender;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TenantClosureNotificationService>? _logger;

    public TenantClosureNotificationService(
        ITenantRepository tenants,
        ITenantUserRepository tenantUsers,
        Func<IEmailSender> emailSender,
        IConfiguration configuration,
        ILogger<TenantClosureNotificationService>? logger = null)
    {
        _tenants = tenants;
        _tenantUsers = tenantUsers;
        _emailSender = emailSender;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>Convenience overload for tests and one-off callers that hold a single sender.</summary>
    public TenantClosureNotificationService(
        ITenantRepository tenants,
        ITenantUserRepository tenantUsers,
        IEmailSender emailSender,
        IConfiguration configuration,
        ILogger<TenantClosureNotificationService>? logger = null)
        : this(tenants, tenantUsers, () => emailSender, configuration, logger)
    {
    }

    /// <summary>
    /// The deadline is converted with ToLocalTime, so the dd/MM/yyyy date shown depends on the
    /// server's local time zone.
    /// </summary>
    public async Task NotifyClosedAsync(string tenantId, bool isFirm, DateTimeOffset reactivateUntilUtc, CancellationToken ct)
    {
        await SendAsync(tenantId, "A conta foi encerrada em Fiscal Records", async tenant =>
            $"<p>Olá,</p>\n" +
            $"<p>A conta <strong>{WebUtility.HtmlEncode(tenant.Name)}</strong> foi encerrada. O acesso e a faturação estão " +
            "desativados e a subscrição não será renovada; o período já pago não é reembolsado.</p>\n" +
            $"<p>Pode voltar a qualquer momento até <strong>{reactivateUntilUtc.ToLocalTime():dd/MM/yyyy}</strong>: " +
            $"inicie sessão e reative a conta. Depois dessa data a conta deixa de poder ser reativada por si.</p>\n" +
            SignInLink(isFirm) + "\n" +
            "<p>Os documentos fiscais são conservados durante o prazo exigido por lei e deixam de estar acessíveis. " +
            "Se não pediu este encerramento, contacte-nos de imediato.</p>",
            ct);
    }

    /// <summary>
    /// daysLeft is printed exactly as the caller passes it; no rounding or check is done here.
    /// </summary>
    public async Task NotifyReminderAsync(string tenantId, bool isFirm, DateTimeOffset reactivateUntilUtc, int daysLeft, CancellationToken ct)
    {
        await SendAsync(tenantId, "A reativação da conta termina em breve em Fiscal Records", tenant =>
            Task.FromResult(
                $"<p>Olá,</p>\n" +
                $"<p>A conta <strong>{WebUtility.HtmlEncode(tenant.Name)}</strong> está encerrada e pode ser reativada até " +
                $"<strong>{reactivateUntilUtc.ToLocalTime():dd/MM/yyyy}</strong> (faltam cerca de {daysLeft} dias). " +
                "Depois dessa data deixa de poder ser reativada por si.</p>\n" +
                SignInLink(isFirm) + "\n" +
                "<p>Se não pretende voltar, não precisa de fazer nada.</p>"),
            ct);
    }

    public async Task NotifyReactivatedAsync(string tenantId, bool isFirm, CancellationToken ct)
    {
        await SendAsync(tenantId, "A conta foi reativada em Fiscal Records", tenant =>
            Task.FromResult(
                $"<p>Olá,</p>\n" +
                $"<p>A conta <strong>{WebUtility.HtmlEncode(tenant.Name)}</strong> foi reativada. {SignInLink(isFirm)}</p>\n" +
                "<p>Se não foi você, contacte-nos de imediato. O acesso das contabilidades e os patrocínios " +
                "terminados no encerramento não são repostos: têm de ser pedidos de novo.</p>"),
            ct);
    }

    /// <summary>
    /// The firm is loaded first; if it is missing or fails to load, nothing is sent. The mail goes
    /// to the client's members, and the link is always the non-firm sign-in link.
    /// </summary>
    public async Task NotifyClientOfClosedFirmAsync(string clientTenantId, string firmTenantId, CancellationToken ct)
    {
        var firm = await SafeGetAsync(firmTenantId, ct);
        if (firm == null)
            return;

        await SendAsync(clientTenantId, "A sua contabilidade encerrou a conta em Fiscal Records", tenant =>
            Task.FromResult(
                $"<p>Olá,</p>\n" +
                $"<p>A contabilidade <strong>{WebUtility.HtmlEncode(firm.Name)}</strong> encerrou a conta em Fiscal Records. O acesso " +
                $"que tinha à sua entidade <strong>{WebUtility.HtmlEncode(tenant.Name)}</strong> terminou e, se pagava a sua " +
                "utilização, esse patrocínio terminou: a sua subscrição volta a ser gerida por si.</p>\n" +
                "<p>Os seus dados estão intactos. Pode autorizar outra contabilidade em «A minha contabilidade».</p>\n" +
                SignInLink(isFirm: false)),
            ct);
    }

    /// <summary>
    /// isFirm selects the configuration key. The value is trimmed of whitespace and trailing
    /// slashes, so a base URL ending in "/" loses it. A missing or blank value yields an empty
    /// string, which leaves the e-mail with no sign-in paragraph.
    /// </summary>
    private string SignInLink(bool isFirm)
    {
        var baseUrl = (isFirm
            ? _configuration["App:AccountantPublicBaseUrl"]
            : _configuration["App:WebAppBaseUrl"])?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(baseUrl) ? string.Empty : $"<p><a href=\"{baseUrl}\">Iniciar sessão em Fiscal Records</a></p>";
    }

    /// <summary>
    /// Any failure other than cancellation is logged and turned into null, which the caller treats
    /// like a missing tenant.
    /// </summary>
    private async Task<Tenant?> SafeGetAsync(string tenantId, CancellationToken ct)
    {
        try
        {
            return await _tenants.GetByIdAsync(tenantId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Could not load tenant {TenantId} for a closure email.", tenantId);
            return null;
        }
    }

    private async Task SendAsync(
        string tenantId,
        string subject,
        Func<Tenant, Task<string>> body,
        CancellationToken ct)
    {
        try
        {
            // Only owner, admin and manager members are kept. Blank addresses are dropped, and
            // duplicates are removed ignoring case, so one address listed twice gets one e-mail.
            var members = await _tenantUsers.ListByTenantWithUserAsync(tenantId, ct);
            var recipients = members
                .Where(m => m.User.Role is TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.manager)
                .Select(m => m.Email)
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Members are checked before the tenant is loaded, so a tenant with no eligible
            // recipients costs no tenant lookup and no body rendering.
            if (recipients.Count == 0)
                return;

            var tenant = await _tenants.GetByIdAsync(tenantId, ct);
            // A missing tenant ends the send quietly, with no log entry.
            if (tenant == null)
                return;

            // The body is rendered once, and every recipient gets the same HTML.
            var html = await body(tenant);
            var sender = _emailSender();
            // Sends run one after another; an exception from one send jumps to the catch below, so
            // recipients later in the list are not mailed.
            foreach (var to in recipients)
            {
                await sender.SendAsync(to, subject, html, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates to the caller; every other
            // exception stops here after a warning.
            _logger?.LogWarning(ex, "Could not send the closure email for tenant {TenantId}.", tenantId);
        }
    }
}
