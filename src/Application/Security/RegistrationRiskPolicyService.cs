/*
 * Decides whether an email address may register by checking its normalized domain against
 * configured allow, free-provider and block lists, and optionally against an MX lookup. The
 * constructor normalizes the three lists once. EvaluateAsync applies the rules in a fixed order,
 * and the first rule that matches returns the decision. The MX lookup in HasMxRecordAsync is the
 * only network step, and it runs only when no list matched and MX validation is enabled.
 */
using System.Globalization;
using DnsClient;
using PririVel.Abstractions.Application;
using PririVel.Common.Text;
using PririVel.Domain.Security;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Security;

/// <summary>
/// Avalia o risco de registo de um endereco de email.
/// </summary>
public class RegistrationRiskPolicyService : IRegistrationRiskPolicyService
{
    /// <summary>
    /// The disposable, DNS-failure and missing-MX blocks all use this text, so the returned message
    /// does not tell these cases apart.
    /// </summary>
    private const string GenericBlockedMessage =
        "Nao foi possivel concluir o registo com este endereco de email. Utilize um email valido e permanente para criar a sua conta.";
    private const string InvalidEmailMessage = "Insira um endereco de email valido.";

    private readonly RegistrationSecurityOptions _options;
    private readonly HashSet<string> _blockedDomains;
    private readonly HashSet<string> _allowedDomains;
    private readonly HashSet<string> _freeDomains;

    public RegistrationRiskPolicyService(IOptions<RegistrationSecurityOptions> options)
    {
        // A null options value falls back to defaults, so the domain sets are always built.
        _options = options.Value ?? new RegistrationSecurityOptions();
        _blockedDomains = BuildDomainSet(_options.BlockedEmailDomains);
        _allowedDomains = BuildDomainSet(_options.AllowedEmailDomains);
        _freeDomains = BuildDomainSet(_options.FreeEmailDomains);
    }

    public async Task<RegistrationRiskDecision> EvaluateAsync(string email, CancellationToken ct)
    {
        // An unparsable address is blocked with an empty email and domain, because no normalized
        // value exists to report.
        if (!EmailDomainParser.TryNormalizeDomain(email, out var normalizedEmail, out var normalizedDomain))
            return RegistrationRiskDecision.Block(RegistrationRiskReason.InvalidEmailFormat, InvalidEmailMessage, string.Empty, string.Empty);

        // The allow list is checked before the block list, so a domain present in both is allowed.
        // Free providers likewise take precedence over blocking.
        if (IsConfiguredAllowedDomain(normalizedDomain))
            return RegistrationRiskDecision.Allow(normalizedEmail, normalizedDomain, RegistrationRiskReason.AllowedConfiguredDomain);

        if (IsFreeProvider(normalizedDomain))
            return RegistrationRiskDecision.Allow(normalizedEmail, normalizedDomain, RegistrationRiskReason.AllowedFreeProvider);

        // Applies only when BlockDisposableEmails is on. Otherwise a listed domain falls through
        // to the MX step.
        if (IsBlockedDomain(normalizedDomain))
            return RegistrationRiskDecision.Block(RegistrationRiskReason.DisposableDomain, GenericBlockedMessage, normalizedEmail, normalizedDomain);

        if (!_options.ValidateMxRecords)
            return RegistrationRiskDecision.Allow(normalizedEmail, normalizedDomain, RegistrationRiskReason.AllowedBusinessDomain);

        // Any exception from the lookup, whatever its cause, ends in an UnknownDnsFailure block
        // instead of propagating.
        try
        {
            var hasMxRecord = await HasMxRecordAsync(normalizedDomain, ct);
            if (hasMxRecord)
                return RegistrationRiskDecision.Allow(normalizedEmail, normalizedDomain, RegistrationRiskReason.AllowedBusinessDomain);
        }
        catch
        {
            return RegistrationRiskDecision.Block(RegistrationRiskReason.UnknownDnsFailure, GenericBlockedMessage, normalizedEmail, normalizedDomain);
        }

        // MX afirmado falso aqui so e possivel depois de o DNS responder sem erro. O dominio disposable
        // ja foi analisado antes.
        if (_options.BlockDomainsWithoutMx)
            return RegistrationRiskDecision.Block(RegistrationRiskReason.DomainWithoutMx, GenericBlockedMessage, normalizedEmail, normalizedDomain);

        return RegistrationRiskDecision.Allow(normalizedEmail, normalizedDomain, RegistrationRiskReason.AllowedBusinessDomain);
    }

    protected virtual async Task<bool> HasMxRecordAsync(string domain, CancellationToken ct)
    {
        // The configured timeout is clamped, so 50 becomes 250 and 30,000 becomes 10,000
        // milliseconds. With no cache and no retries, each call sends one fresh query, and
        // subclasses can replace the lookup entirely.
        var timeoutMs = Math.Clamp(_options.DnsLookupTimeoutMs, 250, 10_000);
        var lookupClient = new LookupClient(new LookupClientOptions
        {
            UseCache = false,
            Retries = 0,
            Timeout = TimeSpan.FromMilliseconds(timeoutMs),
            ContinueOnDnsError = false
        });
        var response = await lookupClient.QueryAsync(domain, QueryType.MX, QueryClass.IN, ct);
        // Returns true only when the answer section holds at least one MX record.
        return response.Answers.MxRecords().Any();
    }

    private bool IsBlockedDomain(string normalizedDomain) =>
        _options.BlockDisposableEmails && MatchesAny(normalizedDomain, _blockedDomains);

    private bool IsConfiguredAllowedDomain(string normalizedDomain) =>
        MatchesAny(normalizedDomain, _allowedDomains);

    private bool IsFreeProvider(string normalizedDomain) =>
        MatchesAny(normalizedDomain, _freeDomains);

    /// <summary>
    /// A null list yields an empty set. Blank entries are dropped before and after normalization,
    /// so a lone "." becomes empty and is removed.
    /// </summary>
    private static HashSet<string> BuildDomainSet(IEnumerable<string>? domains) =>
        (domains ?? [])
            .Where(domain => !string.IsNullOrWhiteSpace(domain))
            .Select(NormalizeDomain)
            .Where(domain => !string.IsNullOrWhiteSpace(domain))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches the domain itself or any of its subdomains: mail.example.com matches example.com,
    /// but badexample.com does not because of the leading dot. The set is scanned item by item
    /// rather than looked up by hash.
    /// </summary>
    private static bool MatchesAny(string normalizedDomain, HashSet<string> domains) =>
        domains.Any(domain =>
            string.Equals(normalizedDomain, domain, StringComparison.OrdinalIgnoreCase) ||
            normalizedDomain.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Trims spaces and trailing dots, converts internationalized names to ASCII punycode and
    /// lowercases the result, so "Example.COM." becomes "example.com". A name that IdnMapping
    /// rejects throws, and the exception surfaces from the constructor.
    /// </summary>
    private static string NormalizeDomain(string domain)
    {
        var value = domain.Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new IdnMapping().GetAscii(value).ToLowerInvariant();
    }
}
