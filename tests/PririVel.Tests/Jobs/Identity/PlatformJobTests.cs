/*
 * Integration tests that drive the platform-administration services and the accounting-knowledge
 * look-up against the shared test database. Each test builds its actors with Scenario helpers and
 * calls services through WithAsync, which returns a value, or DoAsync, which wraps it and drops
 * the result. It then asserts on what comes back or on the exception thrown. Rows that no service
 * writes, such as a support role or a curated knowledge rule, go straight into the database
 * through OperatorWritesAsync. Other tests in the collection share the database, so codes carry
 * fresh GUID fragments, searches are narrowed to this test's rows, and counts are compared with
 * at-least checks.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PririVel.Application.Billing;
using PririVel.Application.Identity;
using PririVel.Application.Knowledge;
using PririVel.Application.Platform;
using PririVel.Domain.Billing;
using PririVel.Domain.Knowledge;
using PririVel.Domain.Platform;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Identity;

/// <summary>Platform administration and the accounting knowledge look-up.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class PlatformJobTests(AppFixture app)
{
    /// <summary>
    /// One Scenario per test-class instance, built on the shared fixture; it supplies users, firms
    /// and the scoped service calls.
    /// </summary>
    private readonly Scenario _scenario = new(app);
    /// <summary>
    /// No test here cancels, so every call gets the none token.
    /// </summary>
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>Rows that an operator or the knowledge curators write: nothing in the program does.</summary>
    private async Task OperatorWritesAsync(string sql, object values)
    {
        // Connects through the host's own NpgsqlDataSource, so the rows land in the database the
        // services read; await using closes the connection when the method ends.
        await using var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // Dapper binds each property of values to the @-parameter of the same name.
        await connection.ExecuteAsync(sql, values);
    }

    [Fact]
    public async Task FirmsAreReadBySupportDecidedByAdministratorsAndEveryDecisionIsAudited()
    {
        var (ownerId, firmId) = await _scenario.NewVerifiedFirmAsync();
        var admin = await _scenario.NewPlatformAdministratorAsync();
        var (support, _) = await _scenario.NewUserAsync();
        // The support user gets its platform role only from this direct insert; the outsider gets
        // none.
        await OperatorWritesAsync("insert into platform_admins (user_id, role) values (@support, 'support')", new { support });
        var (outsider, _) = await _scenario.NewUserAsync();

        // A user with no platform role is refused even the read-only overview.
        await Assert.ThrowsAsync<PlatformAccessDeniedException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<PlatformOverviewService>().GetAsync(outsider, Ct)));
        var detail = await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformFirmService>().GetAsync(support, firmId, Ct));
        Assert.Equal("Verified", detail.Summary.VerificationStatus);
        // The support role can read a firm but not act on it: revoking needs an administrator.
        await Assert.ThrowsAsync<PlatformAccessDeniedException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<PlatformFirmService>().RevokeAsync(support, firmId, "Sem inscrição", Ct)));
        var overview = await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformOverviewService>().GetAsync(support, Ct));
        // Other tests add verified firms to the same database, so only a lower bound holds.
        Assert.True(overview.VerifiedFirmCount >= 1);
        Assert.Contains("firm_standard", (await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformConfigurationService>().GetAsync(support, Ct))).Plans.Select(p => p.Key));

        // Searching by the NIF returned in the detail is expected to narrow the list to exactly
        // this firm.
        var listed = await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformFirmService>().ListAsync(admin, new PlatformFirmQuery(Search: detail.Summary.Nif), Ct));
        Assert.Equal(firmId, Assert.Single(listed.Items).TenantId);
        // The pool balance must rise by exactly the 100 granted. For example, a balance of 20 in
        // the earlier detail must read 120 afterwards.
        await _scenario.DoAsync(sp => sp.GetRequiredService<PlatformFirmService>().GrantPoolCreditsAsync(admin, firmId, 100, 10, "Compensação", Ct));
        Assert.Equal(detail.Summary.PoolRemainingIngestionCredits + 100,
            (await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformFirmService>().GetAsync(admin, firmId, Ct))).Summary.PoolRemainingIngestionCredits);

        await _scenario.DoAsync(sp => sp.GetRequiredService<PlatformFirmService>().RevokeAsync(admin, firmId, "Inscrição suspensa", Ct));
        // The owner's own verification view reflects the administrator's revoke.
        Assert.Equal("Revoked", (await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingFirmVerificationService>().GetAsync(ownerId, firmId, Ct))).Status);
        // A user outside the firm may not request verification for it.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<AccountingFirmVerificationService>().RequestAsync(outsider, firmId, "OCC-1", Ct)));
        // Revoking a firm that is already revoked is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<PlatformFirmService>().RevokeAsync(admin, firmId, "Outra vez", Ct)));
        // A reason made only of whitespace is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<PlatformFirmService>().RejectAsync(admin, firmId, " ", Ct)));

        // Expected newest first: list, credit, view, then revoke, read in reverse. The failed
        // second revoke and the failed reject add no entries. The support user's earlier view does
        // not appear, because the query is filtered to the admin.
        var audit = await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformAuditService>().ListAsync(admin, null, admin, 0, 50, Ct));
        Assert.Equal(["platform.firm.revoked", "platform.firm.view", "platform.firm.pool_credited", "platform.firms.list"], audit.Items.Select(e => e.Action));
        // Reading the audit log needs an administrator; the support role is refused.
        await Assert.ThrowsAsync<PlatformAccessDeniedException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<PlatformAuditService>().ListAsync(support, null, null, 0, 10, Ct)));
    }

    [Fact]
    public async Task AnAdministratorFindsAndDisablesAUserWhoThenCannotSignIn()
    {
        var admin = await _scenario.NewPlatformAdministratorAsync();
        var (userId, email) = await _scenario.NewUserAsync();
        // The address is searched in upper case, so the match is expected to ignore case.
        var found = await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformUserService>().SearchAsync(admin, new PlatformUserQuery(Search: email.ToUpperInvariant()), Ct));
        Assert.Equal(userId, Assert.Single(found.Items).Id);

        await _scenario.DoAsync(sp => sp.GetRequiredService<PlatformUserService>().SetDisabledAsync(admin, userId, true, "Fraude", Ct));
        Assert.NotNull((await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformUserService>().GetAsync(admin, userId, Ct)))!.Summary.DisabledUtc);
        // Sign-in reports failure as a (false, message) pair rather than throwing.
        Assert.Equal((false, "Conta desativada"), await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().LoginWithPasswordAsync(email, Scenario.Password, Ct)));
        // An administrator cannot disable their own account.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<PlatformUserService>().SetDisabledAsync(admin, admin, true, "Eu", Ct)));
        // A reason is required even to re-enable a user.
        await Assert.ThrowsAsync<ArgumentException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<PlatformUserService>().SetDisabledAsync(admin, userId, false, "", Ct)));

        await _scenario.DoAsync(sp => sp.GetRequiredService<PlatformUserService>().SetDisabledAsync(admin, userId, false, "Esclarecido", Ct));
        // Re-enabling restores password sign-in with the same password.
        Assert.True((await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().LoginWithPasswordAsync(email, Scenario.Password, Ct))).Success);
    }

    /// <summary>Only a draft: a published plan would turn the shared catalog into the database one.</summary>
    [Fact]
    public async Task APlanIsCreatedAsADraftUnderAUniqueCode()
    {
        var admin = await _scenario.NewPlatformAdministratorAsync();
        // A fresh code each run, "teste-" plus the first 8 hex digits of a GUID, so repeated runs
        // never collide.
        var code = "teste-" + Guid.NewGuid().ToString("N")[..8];
        var terms = new PlatformPlanInput(19, "eur", "", "", new Dictionary<string, int?>
        {
            ["invoice_soft"] = 40, ["invoice_hard"] = 50, ["reprocess_soft"] = 5, ["reprocess_hard"] = 10, ["user_soft"] = 2,
            ["user_hard"] = 3, ["max_tenants"] = 1, ["bank_statement_imports_per_day"] = 5, ["bank_statement_lines_per_import"] = 500,
        }, "");
        // Local helper so each create differs only in code and terms.
        Task<PlatformPlanDetail> Create(string planCode, PlatformPlanInput input) => _scenario.WithAsync(sp => sp.GetRequiredService<PlatformPlanService>()
            .CreateAsync(admin, PlanAudience.EntrepreneurDirect, planCode, "Plano Teste", null, PlanVisibility.Public, input, Ct));

        // The code is passed in upper case, but the stored code is expected in the original lower
        // case. The new plan has no current version yet, only draft version 1.
        var created = await Create(code.ToUpperInvariant(), terms);
        Assert.Equal((code, (PlanVersionRecord?)null, 1), (created.Plan.Plan.Code, created.Plan.Current, created.Plan.Draft!.Version));
        Assert.Equal(50, created.Plan.Draft.Limits["invoice_hard"]);
        Assert.Contains(await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformPlanService>().ListAsync(admin, PlanAudience.EntrepreneurDirect, Ct)), p => p.Plan.Code == code);

        // Creating the lower-case code again conflicts with the upper-case one created before, so
        // codes compare after normalisation.
        Assert.Equal(PlatformPlanErrorCode.Conflict, (await Assert.ThrowsAsync<PlatformPlanException>(() => Create(code, terms))).Code);
        // A fresh code isolates the cause: a fractional price of 19.5 alone makes the terms
        // invalid.
        var invalid = await Assert.ThrowsAsync<PlatformPlanException>(() => Create("teste-" + Guid.NewGuid().ToString("N")[..8], terms with { PriceAmount = 19.5m }));
        Assert.Equal(PlatformPlanErrorCode.Invalid, invalid.Code);
    }

    [Fact]
    public async Task CuratedKnowledgeIsLookedUpByCodeOrKeywordAndListedToSupport()
    {
        // A unique rule code so that look-ups by code or keyword hit only this rule.
        var code = "IVA-ISENCAO-" + Guid.NewGuid().ToString("N")[..6];
        var ruleId = Guid.NewGuid();
        // Version 1 is in force from 2020-01-01 and applies only when the "regime" attribute is
        // "normal". Its keywords include "isencao" and the lower-cased code.
        await OperatorWritesAsync("""
            insert into accounting_knowledge_rules (id, code, version, domain, topic, jurisdiction, title, rule_summary, source_authority,
                source_document, source_reference, valid_from, last_verified_at, risk_level, keywords)
            values (@ruleId, @code, 1, 'TaxVat', 'isencao', 'PT', 'Isenção do artigo 53.º', 'Isenção para pequenos volumes.', 'AT',
                'CIVA', 'art. 53.º', '2020-01-01', '2025-06-30', 'medium', @keywords);
            insert into accounting_knowledge_rule_requirements (rule_id, attribute_key, allowed_values) values (@ruleId, 'regime', '{normal}');
            """, new { ruleId, code, keywords = new[] { "isencao", code.ToLowerInvariant() } });
        Task<KnowledgeLookupResult> Lookup(KnowledgeQuery query) => _scenario.WithAsync(sp => sp.GetRequiredService<AccountingKnowledgeService>().LookupAsync(query, Ct));
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        // The jurisdiction is given as "pt" and the keyword as " Isenção " with spaces and an
        // accent. Both are expected to match the stored "PT" and "isencao", and regime=normal
        // satisfies the requirement.
        var applicable = await Lookup(new KnowledgeQuery("pt", today, Keywords: [" Isenção ", code], Attributes: new Dictionary<string, string> { ["regime"] = "normal" }));
        Assert.Equal((KnowledgeApplicabilityState.Applicable, code), (applicable.State, Assert.Single(applicable.Matches).RuleCode));
        // Without attributes the rule cannot be judged, so the look-up names the one missing
        // input.
        var missing = await Lookup(new KnowledgeQuery("PT", today, Code: code));
        Assert.Equal((KnowledgeLookupReason.MissingInputs, "regime"), (missing.Reason, Assert.Single(missing.MissingInputs)));
        // 2019-01-01 is before the rule's valid_from of 2020-01-01, so no version is in force.
        Assert.Equal(KnowledgeLookupReason.NoRuleInForce, (await Lookup(new KnowledgeQuery("PT", new DateOnly(2019, 1, 1), Code: code))).Reason);
        // A query with neither a code nor keywords is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => Lookup(new KnowledgeQuery("PT", today)));

        var admin = await _scenario.NewPlatformAdministratorAsync();
        // The inserted rule has a last_verified_at, so it passes the Verified filter and is not
        // flagged as never verified.
        var listed = await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformKnowledgeService>().ListAsync(admin, new PlatformKnowledgeQuery(Search: code, Verified: true), Ct));
        Assert.False(Assert.Single(listed.Items).NeverVerified);
        Assert.Equal(code, (await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformKnowledgeService>().GetAsync(admin, code, 1, Ct)))!.Rule.Code);
        // Only version 1 exists, so asking for version 2 returns null.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<PlatformKnowledgeService>().GetAsync(admin, code, 2, Ct)));
    }
}
