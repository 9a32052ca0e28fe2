/*
 * Builds a separate host from command-line style arguments and checks that a blocked e-mail domain
 * and the job lease length reach the services that read them.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Application.Jobs;
using PririVel.Domain.Security;
using PririVel.Tests.Database;

namespace PririVel.Tests.App;

/// <summary>Settings given to the start on its command line reach the code that reads them.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class StartSettingsTests(AppFixture app)
{
    [Fact]
    public async Task ABlockedEmailDomainGivenToTheStartIsRefusedAtSignUpAndTheJobLeaseFollowsItsSetting()
    {
        // Keys use the colon section syntax, and BlockedEmailDomains:0 is the indexed form .NET
        // configuration uses for the first array item.
        using var host = app.BuildHost(null,
            "--RegistrationSecurity:BlockDisposableEmails=true", "--RegistrationSecurity:BlockedEmailDomains:0=mailinator.com",
            "--BackgroundJobs:LeaseSeconds=9");
        await using var scope = host.Services.CreateAsyncScope();

        var decision = await scope.ServiceProvider.GetRequiredService<IRegistrationRiskPolicyService>().EvaluateAsync("tiago@mailinator.com", CancellationToken.None);
        // Comparing a tuple checks the refusal and its reason in one assertion.
        Assert.Equal((false, RegistrationRiskReason.DisposableDomain), (decision.Allowed, decision.Reason));
        Assert.Equal(TimeSpan.FromSeconds(9), scope.ServiceProvider.GetRequiredService<JobLifecycleService>().Lease);
    }
}
