/*
 * Exercises the Google Drive connection of a new company in order. It builds the consent URL, is
 * refused while no token exists, connects, and then finds or makes the company root folder and a
 * month folder. Last, it refreshes an expired access token. Later steps reuse the token and root
 * folder id that earlier steps stored.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Google;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// The consent code is exchanged at the OAuth stand-in, the expired access token is
/// refreshed there, and the company's folder and month folders are found or made in the Drive
/// replacement.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class DriveConnectionJobTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task ADriveIsConnectedRefreshedAndGivenTheCompanyAndMonthFolders()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var nif = Scenario.NewCompanyNif();
        var tenantId = await scenario.NewCompanyAsync(userId, nif);
        // The consent URL carries the given value as its OAuth state parameter, whatever that
        // value is.
        Assert.Contains("state=tenant-42", await scenario.WithAsync(sp => Task.FromResult(sp.GetRequiredService<DriveOAuthService>().BuildConsentUrl("tenant-42"))));
        await Assert.ThrowsAsync<InvalidOperationException>(() => scenario.WithAsync(async sp =>
        {
            // An empty consent code is rejected with InvalidOperationException. Without a stored
            // token, DriveAsync throws the same exception type.
            await sp.GetRequiredService<DriveOAuthService>().UpsertTokenFromCodeAsync(tenantId, userId, "", Ct);
            return 0;
        }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => scenario.DriveAsync(tenantId, userId));

        var drive = await scenario.ConnectDriveAsync(tenantId, userId);
        var root = await scenario.DriveRootAsync(drive, tenantId, userId);
        // Resolving the root a second time returns the same folder id, so the company folder is
        // found rather than made again.
        Assert.Equal(root, await scenario.DriveRootAsync(drive, tenantId, userId));
        var company = scenario.DriveItem(root);
        Assert.Equal(nif, company["name"]!.GetValue<string>());
        // The company folder is named by the NIF and sits under a parent named FiscalRecords. The
        // stored connection records the id and the path FiscalRecords/{nif}.
        Assert.Equal("FiscalRecords", scenario.DriveItem(company["parents"]![0]!.GetValue<string>())["name"]!.GetValue<string>());
        var connection = await scenario.WithAsync(sp => sp.GetRequiredService<GoogleDriveService>().GetAsync(tenantId, userId, Ct));
        Assert.Equal((root, $"FiscalRecords/{nif}"), (connection!.RootFolderId, connection.RootFolderName));

        var march = await scenario.WithAsync(sp => sp.GetRequiredService<IDriveFolderResolver>().EnsureMonthFolderIdUnderRootAsync(drive, root, 2026, 3, Ct));
        // Ensure makes the folder for March 2026, and Resolve must then find that same id.
        Assert.Equal(march, await scenario.WithAsync(sp => sp.GetRequiredService<IDriveFolderResolver>().ResolveMonthFolderIdUnderRootAsync(drive, root, 2026, 3, Ct)));
        // The month folder takes the Portuguese month name.
        Assert.Equal("Março", scenario.DriveItem(march)["name"]!.GetValue<string>());

        // An access token past its expiry is refreshed at the OAuth stand-in before the next call.
        var token = await scenario.WithAsync(sp => sp.GetRequiredService<IGoogleOAuthTokenRepository>().GetAsync(tenantId, userId, Ct));
        // Setting the stored expiry one minute in the past forces a refresh on the next
        // DriveAsync.
        token!.AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
        await scenario.WithAsync(async sp => { await sp.GetRequiredService<IGoogleOAuthTokenRepository>().UpsertAsync(token, Ct); return 0; });
        Assert.Equal(root, await scenario.DriveRootAsync(await scenario.DriveAsync(tenantId, userId), tenantId, userId));
        var refreshed = await scenario.WithAsync(sp => sp.GetRequiredService<IGoogleOAuthTokenRepository>().GetAsync(tenantId, userId, Ct));
        // The refresh replaces the access token and moves its expiry more than 30 minutes ahead.
        // The refresh token stays as it was.
        Assert.NotEqual(token.AccessToken, refreshed!.AccessToken);
        Assert.Equal(token.RefreshToken, refreshed.RefreshToken);
        Assert.True(refreshed.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(30));
    }
}
