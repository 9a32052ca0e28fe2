/*
 * Checks how RegistrationRiskPolicyService classifies a registration email under strict options.
 * It uses a subclass whose MX answers come from a table, so each case also shows whether the
 * decision was reached before any MX lookup.
 */
using Microsoft.Extensions.Options;
using PririVel.Application.Security;
using PririVel.Domain.Security;
using PririVel.Options;

namespace PririVel.Tests.Identity;

public class RegistrationRiskPolicyTests
{
    /// <summary>Answers MX lookups from a table instead of DNS; a missing domain fails the lookup.</summary>
    private sealed class TableMxPolicy(RegistrationSecurityOptions options, Dictionary<string, bool> mx)
        : RegistrationRiskPolicyService(Microsoft.Extensions.Options.Options.Create(options))
    {
        /// <summary>
        /// An unlisted domain throws TimeoutException, which the service reports as
        /// UnknownDnsFailure. Because gmail.com and trusted.pt are unlisted yet allowed, their
        /// checks must settle before any lookup.
        /// </summary>
        protected override Task<bool> HasMxRecordAsync(string domain, CancellationToken ct)
            => mx.TryGetValue(domain, out var has) ? Task.FromResult(has) : throw new TimeoutException();
    }

    /// <summary>
    /// trusted.pt is both blocked and allowed, and it is allowed, so the allow list takes
    /// precedence.
    /// </summary>
    private static readonly RegistrationSecurityOptions Strict = new()
    {
        BlockDisposableEmails = true,
        ValidateMxRecords = true,
        BlockDomainsWithoutMx = true,
        BlockedEmailDomains = ["mailinator.com", "trusted.pt"],
        AllowedEmailDomains = ["trusted.pt"],
        FreeEmailDomains = ["gmail.com"],
    };

    /// <summary>
    /// Domains match regardless of case. x.mailinator.com is refused as disposable, while
    /// notmailinator.com, which only ends in the same letters, goes on to the MX check and passes
    /// as a business domain. A user message is present exactly when the email is refused.
    /// </summary>
    [Theory]
    [InlineData("not an email", false, RegistrationRiskReason.InvalidEmailFormat)]
    [InlineData("Ana@Trusted.PT", true, RegistrationRiskReason.AllowedConfiguredDomain)]
    [InlineData("ana@gmail.com", true, RegistrationRiskReason.AllowedFreeProvider)]
    [InlineData("ana@x.mailinator.com", false, RegistrationRiskReason.DisposableDomain)]
    [InlineData("ana@notmailinator.com", true, RegistrationRiskReason.AllowedBusinessDomain)]
    [InlineData("ana@no-mx.pt", false, RegistrationRiskReason.DomainWithoutMx)]
    [InlineData("ana@dns-fails.pt", false, RegistrationRiskReason.UnknownDnsFailure)]
    public async Task ClassifiesTheEmailInPolicyOrder(string email, bool allowed, RegistrationRiskReason reason)
    {
        var policy = new TableMxPolicy(Strict, new() { ["notmailinator.com"] = true, ["no-mx.pt"] = false });

        var decision = await policy.EvaluateAsync(email, CancellationToken.None);

        Assert.Equal((allowed, reason), (decision.Allowed, decision.Reason));
        Assert.Equal(allowed, decision.UserMessage.Length == 0);
    }

    [Fact]
    public async Task AllowsABusinessDomainWhenNothingIsConfigured()
    {
        // With default options an ordinary domain is allowed, and the decision returns the
        // normalized email and domain.
        var policy = new RegistrationRiskPolicyService(Microsoft.Extensions.Options.Options.Create(new RegistrationSecurityOptions()));

        var decision = await policy.EvaluateAsync("ana@empresa.pt", CancellationToken.None);

        Assert.True(decision.Allowed);
        Assert.Equal(("ana@empresa.pt", "empresa.pt"), (decision.NormalizedEmail, decision.NormalizedDomain));
    }
}
