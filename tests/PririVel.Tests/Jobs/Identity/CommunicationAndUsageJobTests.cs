/*
 * Covers three administration features: outbound e-mail to users, usage metering, and model-call
 * accounting. The first test finds a fresh user through the onboarding trigger and sends a
 * template with an extra note. It logs the send, then finds further mail to that user paced. The
 * second test records logins and activity and reads them back per tenant member. The third test
 * records two attempts of one extraction call and sums them per document, per tenant and overall.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Communication;
using PririVel.Application.Metering;
using PririVel.Domain.Metering;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Identity;

/// <summary>An administrator's e-mail to a user picked by a trigger; usage metering.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class CommunicationAndUsageJobTests(AppFixture app)
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own Scenario.
    /// </summary>
    private readonly Scenario _scenario = new(app);
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task ATriggeredTemplateIsSentLoggedAndThenPaced()
    {
        var admin = await _scenario.NewPlatformAdministratorAsync();
        var (userId, email) = await _scenario.NewUserAsync();
        // The scope stays open for the whole test because the policy service is used across many
        // steps.
        await using var scope = app.Scope();
        var policy = scope.ServiceProvider.GetRequiredService<AdminCommunicationPolicyService>();
        var now = DateTimeOffset.UtcNow;
        // The test looks up the template by the trigger's key instead of naming it directly.
        var template = policy.ListTriggerDescriptors().Single(d => d.TriggerKey == "onboard-company-new").TemplateKey;

        // Single with a predicate fails unless the new user is among the first 10,000 candidates.
        var candidate = Assert.Single(await _scenario.WithAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().ListCommunicationCandidatesAsync(10_000, Ct)), c => c.UserId == userId);
        var snapshot = new AdminCommunicationCandidateSnapshot { UserId = userId, Email = candidate.Email, CreatedUtc = candidate.CreatedUtc, CompaniesCount = candidate.CompaniesCount };
        // The fresh user fits the onboarding trigger but not the other template tested.
        Assert.True(policy.EvaluateTrigger(template, snapshot, now).eligible);
        Assert.False(policy.EvaluateTrigger("we-miss-you", snapshot, now).eligible);
        var pace = await _scenario.WithAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().GetEmailPaceAsync(userId, template, Ct));
        // Nothing has been sent yet, so neither pace timestamp blocks a send.
        Assert.False(policy.IsPaceBlocked(now, pace.LastAnySentUtc, pace.LastTemplateSentUtc));

        var profile = (await _scenario.WithAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().GetProfileAsync(userId, Ct)))!;
        var preset = policy.BuildTemplatePresets(new AdminCommunicationProfileSnapshot { Name = profile.Name, CompaniesCount = profile.CompaniesCount }).Single(p => p.Key == template);
        // The note holds angle brackets so the sent body can show that it is HTML-escaped.
        var body = policy.AppendAdditionalNote(preset.BodyHtmlTemplate, "Ligue-nos <hoje>");
        // The send and the log run in one scope; the pace checks below are read from the log.
        await _scenario.DoAsync(async sp =>
        {
            await sp.GetRequiredService<IEmailSender>().SendAsync(email, preset.SubjectTemplate, body, Ct);
            await sp.GetRequiredService<IAdminUserCommunicationRepository>().LogEmailSentAsync(userId, template, preset.SubjectTemplate, body, admin, Ct);
        });

        // The appended note reaches the body escaped, so "<hoje>" arrives as "&lt;hoje&gt;".
        Assert.Contains("Ligue-nos &lt;hoje&gt;", app.LastEmailTo(email)!["HtmlBody"]!.GetValue<string>());
        var logged = Assert.Single(await _scenario.WithAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().ListRecentEmailsAsync(userId, 10, Ct)));
        Assert.Equal((template, admin), (logged.TemplateKey, logged.SentByUserId));
        // Asking for the pace with an upper-cased template key still finds the send, so the lookup
        // ignores case.
        pace = await _scenario.WithAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().GetEmailPaceAsync(userId, template.ToUpperInvariant(), Ct));
        // Checked right after the send, the recorded time now blocks another mail.
        Assert.True(policy.IsPaceBlocked(DateTimeOffset.UtcNow, pace.LastAnySentUtc, pace.LastTemplateSentUtc));
        // The logged onboarding mail also shows in the candidate list as its last-sent time.
        Assert.NotNull(Assert.Single(await _scenario.WithAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().ListCommunicationCandidatesAsync(10_000, Ct)), c => c.UserId == userId).LastOnboardCompanyEmailSentUtc);

        await _scenario.DoAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().TouchLastLoginAsync(userId, Ct));
        Assert.NotNull((await _scenario.WithAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().GetProfileAsync(userId, Ct)))!.LastLoginUtc);
        var tenantId = await _scenario.NewCompanyAsync(userId);
        var company = Assert.Single(await _scenario.WithAsync(sp => sp.GetRequiredService<IAdminUserCommunicationRepository>().ListCompaniesAsync(userId, Ct)));
        // A newly created company lists the user as owner, with no Drive connected.
        Assert.Equal((tenantId, "owner", false), (company.TenantId, company.Role, company.DriveConnected));
    }

    [Fact]
    public async Task LoginsAndActivityAreMeteredPerTenantMember()
    {
        var (userId, _) = await _scenario.NewUserAsync();
        var tenantId = await _scenario.NewCompanyAsync(userId);
        var from = DateTimeOffset.UtcNow.AddMinutes(-1);
        // The channel is given with spaces and mixed case here and plain "web" below.
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<UserUsageService>().RecordLoginAsync(userId, " Web ", Ct)));
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<UserUsageService>().RecordActivityAsync(userId, "web", "documents", Ct)));
        // An unrecognised channel with no page is still accepted.
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<UserUsageService>().RecordActivityAsync(userId, "fax", null, Ct)));
        // A blank user id is refused, and nothing is recorded.
        Assert.False(await _scenario.WithAsync(sp => sp.GetRequiredService<UserUsageService>().RecordLoginAsync(" ", "web", Ct)));

        // The window is one minute either side of the calls, with an empty second argument and a
        // limit of 10.
        var row = Assert.Single(await _scenario.WithAsync(sp => sp.GetRequiredService<IUserUsageRepository>().ListForTenantsAsync([tenantId], "", from, DateTimeOffset.UtcNow.AddMinutes(1), 10, Ct)));
        // The three accepted calls come back as one login, two sessions and one page view for the
        // member.
        Assert.Equal((userId, 1, 2, 1), (row.UserId, row.Logins, row.Sessions, row.PageViews));
    }

    [Fact]
    public async Task EveryGeminiCallAttemptIsRecordedAndSummed()
    {
        // Fresh random ids keep other tests' records out of the document and tenant sums.
        var (tenantId, documentId) = (Guid.NewGuid().ToString(), Guid.NewGuid());
        var from = DateTime.UtcNow.AddMinutes(-1);
        await _scenario.DoAsync(async sp =>
        {
            var recorder = sp.GetRequiredService<IGeminiUsageRecorder>();
            // The first attempt fails on a timeout and has only estimated input tokens.
            await recorder.RecordAsync(tenantId, documentId, "invoice_extraction", 1, new GeminiUsageSnapshot
            {
                Model = "gemini-2.5-flash", Success = false, ErrorCode = "timeout", DurationMs = 3000, UsageSource = GeminiUsageSource.Estimated, InputTokens = 900, TotalTokens = 900,
            }, Ct);
            // The retry succeeds, with provider-reported tokens totalling 1,100.
            await recorder.RecordAsync(tenantId, documentId, "invoice_extraction", 2, new GeminiUsageSnapshot
            {
                Model = "gemini-2.5-flash", Success = true, DurationMs = 1000, UsageSource = GeminiUsageSource.ProviderReported, InputTokens = 900, OutputTokens = 150, ThinkingTokens = 50, TotalTokens = 1100,
            }, Ct);
        });

        var document = await _scenario.WithAsync(sp => sp.GetRequiredService<IGeminiUsageRepository>().GetSummaryForDocumentAsync(documentId, Ct));
        // Worked numbers: 2 calls, 1 success and 1 failure, tokens 900 + 1,100 = 2,000, mean
        // duration (3,000 + 1,000) / 2 = 2,000 ms.
        Assert.Equal((2, 1, 1, 2000L, 2000d), (document.Calls, document.SuccessfulCalls, document.FailedCalls, document.TotalTokens, document.AverageDurationMs));
        // The tenant holds only this document, so its summary must equal the document's.
        Assert.Equal(document, await _scenario.WithAsync(sp => sp.GetRequiredService<IGeminiUsageRepository>().GetSummaryForTenantAsync(tenantId, from, DateTime.UtcNow.AddMinutes(1), Ct)));
        // The overall summary may include other tests' calls, so only a lower bound is checked.
        Assert.True((await _scenario.WithAsync(sp => sp.GetRequiredService<IGeminiUsageRepository>().GetSummaryAsync(from, DateTime.UtcNow.AddMinutes(1), Ct))).Calls >= 2);
        // A window that ends a day before the calls counts none of them.
        Assert.Equal(0, (await _scenario.WithAsync(sp => sp.GetRequiredService<IGeminiUsageRepository>().GetSummaryForTenantAsync(tenantId, from.AddDays(-2), from.AddDays(-1), Ct))).Calls);
    }
}
