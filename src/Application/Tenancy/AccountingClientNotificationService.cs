/*
 * Sends an HTML email to the owner, admin and manager addresses of a client tenant when an
 * accounting tenant requests access or proposes sponsorship. Both public methods pass only a
 * subject and a sentence template to SendAsync. SendAsync resolves the recipients, loads both
 * tenants, builds one shared body and sends it to each address in turn. Any failure other than
 * cancellation is logged and not rethrown.
 */
using System.Net;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Email the entity's owners, admins and managers when an accounting firm
/// confirms its access request or makes a sponsorship proposal. The request
/// N:M only exists after the firm confirms, so this email is also the entity's
/// receipt of the request and the path to act on it (accept/decline).
/// A mail failure NEVER rolls back the domain change; the caller retries.
/// </summary>
public sealed class AccountingClientNotificationService
{
    private readonly ITenantRepository _tenants;
    private readonly ITenantUserRepository _tenantUsers;
    private readonly IEmailSender _emailSender;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Optional: when it is null, a caught mail or lookup failure leaves no trace at all.
    /// </summary>
    private readonly ILogger<AccountingClientNotificationService>? _logger;

    public AccountingClientNotificationService(
        ITenantRepository tenants,
        ITenantUserRepository tenantUsers,
        IEmailSender emailSender,
        IConfiguration configuration,
        ILogger<AccountingClientNotificationService>? logger = null)
    {
        _tenants = tenants;
        _tenantUsers = tenantUsers;
        _emailSender = emailSender;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// The template must contain the {client} placeholder, which SendAsync replaces with the
    /// encoded client name.
    /// </summary>
    public Task NotifyAccessRequestedAsync(string clientTenantId, string accountingTenantId, CancellationToken ct)
        => SendAsync(
            clientTenantId,
            accountingTenantId,
            subject: "Pedido de acesso da sua contabilidade em Fiscal Records",
            sentenceTemplate: "pediu acesso à sua entidade <strong>{client}</strong> para gerir os documentos em seu nome. Nada é autorizado até decidir: pode autorizar ou recusar.",
            ct);

    public Task NotifySponsorshipProposedAsync(string clientTenantId, string accountingTenantId, CancellationToken ct)
        => SendAsync(
            clientTenantId,
            accountingTenantId,
            subject: "Proposta de patrocínio da sua contabilidade em Fiscal Records",
            sentenceTemplate: "propôs pagar a utilização do Fiscal Records pela sua entidade <strong>{client}</strong>. Se aceitar, a contabilidade passa a pagar e deixa de ver planos e limites próprios; se recusar, nada muda na sua subscrição. A proposta pode ser respondida durante 30 dias.",
            ct);

    private async Task SendAsync(
        string clientTenantId,
        string accountingTenantId,
        string subject,
        string sentenceTemplate,
        CancellationToken ct)
    {
        try
        {
            IReadOnlyList<(TenantUser Member, string Email, string DisplayName)> members =
                await _tenantUsers.ListByTenantWithUserAsync(clientTenantId, ct);
            var recipients = members
                .Where(member => member.Member.Role is TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.manager)
                .Select(member => member.Email)
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With no recipients it returns before any tenant lookup, silently and without a log
            // entry.
            if (recipients.Count == 0)
            {
                return;
            }

            Tenant? client = await _tenants.GetByIdAsync(clientTenantId, ct);
            Tenant? accounting = await _tenants.GetByIdAsync(accountingTenantId, ct);
            // A missing client or accounting tenant also ends the call silently, with nothing
            // sent.
            if (client is null || accounting is null)
            {
                return;
            }

            // A missing config key becomes empty, which selects the plain-text instruction below.
            // A trailing '/' is trimmed so the appended path has exactly one slash.
            var baseUrl = (_configuration["App:WebAppBaseUrl"] ?? string.Empty).Trim().TrimEnd('/');
            // The client name is HTML-encoded before substitution, because the sentence is
            // inserted into the body as raw HTML.
            var sentence = sentenceTemplate.Replace(
                "{client}",
                WebUtility.HtmlEncode(client.Name),
                StringComparison.Ordinal);
            var link = baseUrl.Length == 0
                ? "<p>Aceda a Fiscal Records e abra «A minha contabilidade» no menu do utilizador.</p>"
                : $"<p><a href=\"{baseUrl}/tenant/accounting-relationships\">Ver em A minha contabilidade</a></p>";
            // The accounting name is encoded here, while the sentence was already encoded above
            // and must not be encoded twice.
            var body = $"""
<p>Olá,</p>
<p>A contabilidade <strong>{WebUtility.HtmlEncode(accounting.Name)}</strong> {sentence}</p>
{link}
<p>Se não reconhece esta contabilidade, recuse o pedido ou ignore este email: não é feita nenhuma alteração sem a sua decisão.</p>
""";

            // Sends go one at a time. If one throws, earlier recipients already have the mail and
            // later ones get none, and the catch below logs it.
            foreach (var recipient in recipients)
            {
                // Cancellation escapes to the caller because the catch filter excludes
                // OperationCanceledException.
                await _emailSender.SendAsync(recipient, subject, body, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Never fails the domain operation; the request/proposal remains
            // pending for a later retry.
            _logger?.LogWarning(
                ex,
                "Could not notify client tenant {ClientTenantId} about a request from accounting tenant {AccountingTenantId}.",
                clientTenantId,
                accountingTenantId);
        }
    }
}
