/*
 * Covers the identity, tenancy, Drive, upload, usage and OAuth repositories against the shared
 * database. Users and tenants are created through the real repositories, and a tenant's NIF is the
 * last nine characters of its generated id, so assertions recompute it with tenant[^9..]. Each
 * test follows one record through its lifecycle and checks single-use and uniqueness rules: tokens
 * and claims work once, duplicate emails and NIFs fail, and consumed or revoked records stop being
 * returned.
 */
using PririVel.Domain.Google;
using PririVel.Domain.Identity;
using PririVel.Domain.OAuth;
using PririVel.Domain.Platform;
using PririVel.Domain.Tenancy;
using PririVel.Domain.Uploads;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>Users, credentials, profiles and tokens; tenants, members, closure, Drive connections and
/// Google tokens; upload tickets, usage, pending attention and the OAuth server.</summary>
public sealed class IdentityPersistenceTests(DatabaseFixture db) : PersistenceTest(db)
{
    /// <summary>
    /// The email is derived from the id so tests can rebuild it. The name shows up later as the
    /// display name in usage rows.
    /// </summary>
    private async Task<string> CreateUserAsync(string name = "Ana")
    {
        var id = NewId("user");
        await new UserRepository(Uow).CreateAsync(new AppUser { Id = id, Email = id + "@example.pt", Name = name }, Ct);
        return id;
    }

    /// <summary>
    /// Creates a company tenant whose NIF is the last nine characters of its id, then adds the user
    /// with the given role.
    /// </summary>
    private async Task<string> CreateTenantAsync(string user, TenantUserRole role = TenantUserRole.owner)
    {
        var tenants = new TenantRepository(Uow);
        var id = NewId("tenant");
        await tenants.CreateAsync(new Tenant { Id = id, Name = "Empresa " + id, EntityType = TenantEntityType.Company, Nif = id[^9..] }, Ct);
        await tenants.AddUserAsync(id, user, role, Ct);
        return id;
    }

    /// <summary>
    /// The upper-cased email still finds the user, so the lookup ignores case, and a second user
    /// with the same email fails with a PostgresException. Confirmation tokens stop validating once
    /// consumed, and a password reset token can be claimed only once.
    /// </summary>
    [Fact]
    public async Task UserCredentialProfileAndEmailTokens()
    {
        var users = new UserRepository(Uow);
        var id = await CreateUserAsync();

        Assert.Equal(id, (await users.GetByEmailAsync((id + "@example.pt").ToUpperInvariant(), Ct))!.Id);
        await Assert.ThrowsAsync<Npgsql.PostgresException>(() => users.CreateAsync(new AppUser { Id = NewId("user"), Email = id + "@example.pt" }, Ct));
        await users.MarkEmailConfirmedAsync(id, Ct);
        Assert.True(await users.SetDisabledUtcAsync(id, null, Ct));
        Assert.NotNull((await users.GetByIdAsync(id, Ct))!.EmailConfirmedUtc);

        var credentials = new UserCredentialRepository(Uow);
        // The credential is stored as a BCrypt hash, and ValidatePasswordAsync receives the plain
        // password and must accept it.
        await credentials.UpsertAsync(id, BCrypt.Net.BCrypt.HashPassword("s3gredo"), Ct);
        Assert.True(await credentials.ValidatePasswordAsync(id, "s3gredo", Ct));

        var profiles = new UserProfileRepository(Uow);
        await profiles.UpsertAsync(new UserProfile { UserId = id, CountryCode = "PT", Nif = "123456789", HideFailedDocuments = true }, Ct);
        await profiles.MarkWelcomeEmailSentAsync(id, Ct);
        Assert.True(await profiles.HasWelcomeEmailSentAsync(id, Ct));
        Assert.True((await profiles.GetByUserIdAsync(id, Ct))!.HideFailedDocuments);

        var confirmations = new EmailConfirmationRepository(Uow);
        await confirmations.CreateAsync(id, "tok-" + id, DateTimeOffset.UtcNow.AddHours(1), Ct);
        var confirmation = (await confirmations.GetValidAsync("tok-" + id, Ct))!;
        await confirmations.MarkConsumedAsync(confirmation.Id, Ct);
        Assert.Null(await confirmations.GetValidAsync("tok-" + id, Ct));

        var resets = new PasswordResetRepository(Uow);
        await resets.CreateAsync(id, "reset-" + id, DateTimeOffset.UtcNow.AddHours(1), Ct);
        Assert.Equal(id, (await resets.ClaimValidAsync("reset-" + id, Ct))!.UserId);
        Assert.Null(await resets.ClaimValidAsync("reset-" + id, Ct));
    }

    /// <summary>
    /// Adding the same user again as owner leaves the role at admin, so an existing membership is
    /// kept. UpdateAsync keeps the NIF, and a new tenant with that NIF throws
    /// TenantNifConflictException.
    /// </summary>
    [Fact]
    public async Task TenantMembershipUpdateAndNifUniqueness()
    {
        var tenants = new TenantRepository(Uow);
        var user = await CreateUserAsync();
        var tenant = await CreateTenantAsync(user, TenantUserRole.admin);

        Assert.Equal(TenantUserRole.admin, Assert.Single(await tenants.ListForUserWithRoleAsync(user, Ct)).Role);
        await tenants.AddUserAsync(tenant, user, TenantUserRole.owner, Ct);
        Assert.Equal(TenantUserRole.admin, await tenants.GetUserRoleAsync(tenant, user, Ct));
        await tenants.UpdateAsync(tenant, "Novo Nome", tenant[^9..], "Nova Lda", null, "Rua 1", "1000-001", "Lisboa", "PT", null, null, null, Ct);
        Assert.Equal(("Novo Nome", "Lisboa"), ((await tenants.GetByIdAsync(tenant, Ct))!.Name, (await tenants.GetByIdAsync(tenant, Ct))!.City));
        Assert.True(await tenants.ExistsByNifAsync(tenant[^9..], null, Ct));
        await Assert.ThrowsAsync<TenantNifConflictException>(() =>
            tenants.CreateAsync(new Tenant { Id = NewId("tenant"), Name = "Outra", EntityType = TenantEntityType.Company, Nif = tenant[^9..] }, Ct));
    }

    /// <summary>
    /// Opening a closure puts the tenant in Closing, and a second open returns null while that
    /// closure exists. A step is recorded with a quoted string value, and reactivation returns the
    /// tenant to Active.
    /// </summary>
    [Fact]
    public async Task ClosureOpenStepReactivate()
    {
        var closures = new TenantClosureRepository(Uow);
        var user = await CreateUserAsync();
        var tenant = await CreateTenantAsync(user);
        var now = DateTimeOffset.UtcNow;

        var closure = (await closures.TryOpenAsync(tenant, user, "fim", now, now.AddDays(30), Ct))!;
        Assert.Equal(TenantClosureState.Closing, await closures.GetStateAsync(tenant, Ct));
        Assert.Null(await closures.TryOpenAsync(tenant, user, "fim", now, now.AddDays(30), Ct));
        Assert.True(await closures.TrySetStepAsync(closure.Id, "drive", "\"done\"", Ct));
        Assert.True(await closures.TryReactivateAsync(closure.Id, tenant, user, now, Ct));
        Assert.Equal(TenantClosureState.Active, await closures.GetStateAsync(tenant, Ct));
    }

    /// <summary>
    /// The enabled connection reports the tenant's NIF even though the connection was never given
    /// one. An access token that expired a minute ago counts as expired. GoogleTokenRepository
    /// takes an explicit connection and upserts over the row written by GoogleOAuthTokenRepository,
    /// replacing the refresh token with r2.
    /// </summary>
    [Fact]
    public async Task DriveConnectionAndGoogleToken()
    {
        var user = await CreateUserAsync();
        var tenant = await CreateTenantAsync(user);
        var drive = new TenantDriveConnectionRepository(Uow);

        await drive.UpsertAsync(new TenantDriveConnection { TenantId = tenant, UserId = user, RootFolderName = "PririVel", IsEnabled = true }, Ct);
        await drive.UpdateRootFolderBindingAsync(tenant, user, "root-1", "PririVel 2", Ct);
        var connection = (await drive.GetEnabledAsync(tenant, user, Ct))!;
        Assert.Equal(("root-1", tenant[^9..]), (connection.RootFolderId, connection.Nif));

        var tokens = new GoogleOAuthTokenRepository(Uow);
        await tokens.UpsertAsync(new GoogleOAuthToken { TenantId = tenant, UserId = user, RefreshToken = "r", AccessToken = "a", AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1) }, Ct);
        Assert.True(await tokens.IsAccessTokenExpiredAsync(tenant, user, Ct));
        var google = new PririVel.Infrastructure.Google.GoogleTokenRepository();
        await google.UpsertAsync(Uow.Connection, new GoogleOAuthToken { TenantId = tenant, UserId = user, RefreshToken = "r2" }, null, Ct);
        Assert.Equal("r2", (await google.GetAsync(Uow.Connection, tenant, user, null, Ct))!.RefreshToken);
        await tokens.DeleteAsync(tenant, user, Ct);
        Assert.Null(await tokens.GetAsync(tenant, user, Ct));
    }

    /// <summary>
    /// An issued, unexpired ticket counts as pending for its user. TryClaimAsync finds it by secret
    /// hash and stores the given lease token, and CompleteAsync takes that lease and records the
    /// resource id. Purging with a cutoff a day ahead uses &gt;= 1 because tickets from other tests
    /// may be purged in the same call.
    /// </summary>
    [Fact]
    public async Task UploadTicketClaimCompleteAndPurge()
    {
        var tickets = new UploadTicketRepository(Uow);
        var user = NewId("user");
        var now = DateTimeOffset.UtcNow;
        var ticket = new UploadTicketRecord(Guid.NewGuid(), "h-" + user, user, NewId("tenant"), "document", false, "issued", 1024, now, now.AddMinutes(10),
            null, null, null, null, null, null);

        await tickets.InsertAsync(ticket, Ct);
        Assert.Equal(1, await tickets.CountPendingAsync(user, now, Ct));
        var lease = Guid.NewGuid();
        Assert.Equal(lease, (await tickets.TryClaimAsync(ticket.SecretHash, lease, now, now.AddMinutes(1), Ct))!.LeaseToken);
        Assert.True(await tickets.CompleteAsync(ticket.Id, lease, "fp", "doc-1", "stored", now, Ct));
        Assert.Equal("doc-1", (await tickets.GetForOwnerAsync(ticket.Id, user, Ct))!.ResourceId);
        Assert.True(await tickets.PurgeAsync(now.AddDays(1), Ct) >= 1);
    }

    /// <summary>
    /// Two touches five minutes apart within a 30-minute window give one session, one login
    /// matching the single touch that passes true, and two page views. The display name comes from
    /// the user's name.
    /// </summary>
    [Fact]
    public async Task UsageSessionsPendingAttentionAndPlatformRole()
    {
        var user = await CreateUserAsync("Rita");
        var tenant = await CreateTenantAsync(user);
        var usage = new UserUsageRepository(Uow);
        var now = DateTimeOffset.UtcNow;

        await usage.TouchAsync(user, "web", now, true, "invoices", TimeSpan.FromMinutes(30), Ct);
        await usage.TouchAsync(user, "web", now.AddMinutes(5), false, "bank", TimeSpan.FromMinutes(30), Ct);
        var row = Assert.Single(await usage.ListForTenantsAsync([tenant], NewId("staff"), now.AddHours(-1), now.AddHours(1), 10, Ct));
        Assert.Equal((1, 1, 2, "Rita"), (row.Sessions, row.Logins, row.PageViews, row.DisplayName));

        var attention = new PendingAttentionRepository(Uow);
        // With nothing pending the count is zero, and recording a view sets the last-viewed time.
        Assert.Equal(0, await attention.CountActiveAsync(tenant, user, Ct));
        Assert.True(await attention.RecordViewedAsync(tenant, user, now, Ct));
        Assert.NotNull(await attention.GetLastViewedUtcAsync(tenant, user, Ct));

        // The role is stored as the lowercase text support and read back as
        // PlatformAdminRole.Support.
        await Exec("insert into platform_admins (user_id, role) values (@user, 'support')", new { user });
        Assert.Equal(PlatformAdminRole.Support, await new PlatformAdminRepository(Uow).GetActiveRoleAsync(user, Ct));
    }

    /// <summary>
    /// A user who owns a tenant is eligible for the entrepreneur audience but not the accountant
    /// one. The authorization request is claimed by the user and then approved. The grant is found
    /// again from the same user, client, resource and scopes, and revoking all of the user's grants
    /// returns 1 and makes it unusable.
    /// </summary>
    [Fact]
    public async Task OAuthClientRequestGrantAndRevoke()
    {
        var clients = new OAuthClientRepository(Uow);
        var grants = new OAuthGrantRepository(Uow);
        var user = await CreateUserAsync();
        await CreateTenantAsync(user);
        // The client id embeds the user id, so each run registers its own client.
        var client = "https://client.test/" + user;
        var now = DateTimeOffset.UtcNow;

        Assert.True(await clients.UpsertCimdAsync(new OAuthClientRecord(client, "cimd", "Cliente", client + "/meta", ["https://client.test/cb"], [], "active", now, now.AddDays(1)), Ct));
        Assert.Equal(["https://client.test/cb"], (await clients.GetAsync(client, Ct))!.RedirectUris);
        Assert.True(await grants.IsEligibleAsync(user, "entrepreneur", Ct));
        Assert.False(await grants.IsEligibleAsync(user, "accountant", Ct));

        var request = new OAuthAuthorizationRequestRecord(Guid.NewGuid(), client, "https://client.test/cb", "https://api.test", ["docs:read"], "chal", "st", "pending", null, now, now.AddMinutes(10), null);
        await grants.InsertRequestAsync(request, Ct);
        Assert.Equal(user, (await grants.ClaimPendingRequestAsync(request.Id, user, now, Ct))!.UserId);
        Assert.Equal("approved", (await grants.DecideRequestAsync(request.Id, user, "approved", now, Ct))!.Status);

        var grant = new OAuthGrantRecord(Guid.NewGuid(), user, client, "https://api.test", ["docs:read"], "active", now, null, null, null);
        await grants.InsertGrantAsync(grant, Ct);
        Assert.Equal(grant.Id, (await grants.FindActiveEquivalentAsync(user, client, "https://api.test", ["docs:read"], Ct))!.Id);
        Assert.True(await grants.IsUsableAsync(grant.Id, Ct));
        Assert.Single(await grants.ListActiveForUserAsync(user, Ct));
        Assert.Equal(1, await grants.RevokeAllForUserAsync(user, "logout", now, Ct));
        Assert.False(await grants.IsUsableAsync(grant.Id, Ct));
    }
}
