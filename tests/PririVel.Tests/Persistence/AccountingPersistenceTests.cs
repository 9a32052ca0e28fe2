/*
 * Runs each accounting repository directly against the test database through the base class's unit
 * of work, seeding rows with raw SQL wherever a test needs data that the repository under test
 * does not write itself. Ids come from NewId with a prefix, so rows written by one test don't
 * collide with another's in the shared tables, and reads that can see other tests' rows pick
 * theirs out by id. Several tests check idempotency: a second grant, a repeated consumption or a
 * second recorded grant changes nothing and reports this through its return value.
 */
using PririVel.Domain.Billing;
using PririVel.Domain.Knowledge;
using PririVel.Domain.Platform;
using PririVel.Domain.Tenancy;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>Accounting firms: profiles, verification, client plans, sponsorships, processing pools and
/// allowances, subscriptions, the knowledge catalogue and the client history reads.</summary>
public sealed class AccountingPersistenceTests(DatabaseFixture db) : PersistenceTest(db)
{
    /// <summary>
    /// Writes an accounting_relationships row straight to the table and returns its id. Status
    /// defaults to active, and created_utc comes from the database clock. The plan, sponsorship and
    /// processing tests need this id to link a firm to a client.
    /// </summary>
    private async Task<string> SeedRelationshipAsync(string firm, string client, string status = "active")
    {
        var id = NewId("rel");
        await Exec("insert into accounting_relationships (id, accounting_tenant_id, client_tenant_id, status, created_utc) values (@id, @firm, @client, @status, now())",
            new { id, firm, client, status });
        return id;
    }

    [Fact]
    public async Task FirmProfileVerificationAndFreeGrantRoundTrip()
    {
        var firms = new AccountingFirmRepository(Uow);
        var verifications = new AccountingFirmVerificationRepository(Uow);
        var firm = NewId("firm");
        var user = NewId("user");

        await firms.CreateAsync(new AccountingFirmProfile(firm, user, AccountingFirmProfileOrigins.Onboarding, DateTimeOffset.UtcNow), Ct);
        // The profile is found again through the user who created it.
        Assert.Equal(firm, (await firms.GetCreatedByUserAsync(user, Ct))!.TenantId);
        Assert.True(await firms.LockFirmAsync(firm, Ct));
        // No relationship was seeded for this firm, so the count is 0.
        Assert.Equal(0, await firms.CountActiveClientsAsync(firm, Ct));

        // The first call for a firm and period grants the full 15 and returns it. A second call
        // for the same period returns 0, so the grant is made once per period.
        Assert.Equal(15, await firms.EnsureFreeMonthlyGrantAsync(firm, "2025-01", 15, Ct));
        Assert.Equal(0, await firms.EnsureFreeMonthlyGrantAsync(firm, "2025-01", 15, Ct));

        var requested = await verifications.EnsureRequestedAsync(firm, user, "123", Ct);
        Assert.Equal(AccountingFirmVerificationStatus.Requested, requested.Status);
        // Verification succeeds when it is given the same value the request was made with.
        Assert.True(await verifications.TryVerifyAsync(firm, user, "123", "seen", Ct));
        Assert.True(await verifications.IsVerifiedAsync(firm, Ct));
    }

    [Fact]
    public async Task ClientPlanCreateUpdateAndAssignment()
    {
        var plans = new AccountingClientPlanRepository(Uow);
        var firm = NewId("firm");
        var relationship = await SeedRelationshipAsync(firm, NewId("client"));

        var plan = await plans.CreateAsync(firm, new AccountingClientPlanTerms("Base", "d", 20, 9.5m, "EUR") { MaxClientUsers = 2 }, Ct);
        // The terms above set neither the interval nor the active flag, yet the new plan comes
        // back monthly and active.
        Assert.Equal("monthly", plan.BillingInterval);
        Assert.True(plan.IsActive);
        // The false argument deactivates the plan while the new terms replace the name and
        // allowance; a null price is accepted.
        Assert.True(await plans.UpdateAsync(firm, plan.Id, new AccountingClientPlanTerms("Base 2", "d", 30, null, "EUR"), false, Ct));
        var updated = (await plans.GetAsync(firm, plan.Id, Ct))!;
        Assert.Equal(("Base 2", 30, false), (updated.Name, updated.MonthlyIngestionAllowance, updated.IsActive));

        // The assignment is made from the deactivated plan, and the open assignment reports that
        // plan's allowance of 30.
        await plans.InsertAssignmentAsync(firm, relationship, updated, NewId("user"), Ct);
        Assert.Equal(30, (await plans.GetOpenAssignmentAsync(firm, relationship, Ct))!.MonthlyIngestionAllowance);
        Assert.True(await plans.EndOpenAssignmentAsync(firm, relationship, NewId("user"), Ct));
        // Ending the only open assignment leaves the firm with none.
        Assert.Empty(await plans.ListOpenAssignmentsAsync(firm, Ct));
    }

    [Fact]
    public async Task SponsorshipRequestApproveAndEnd()
    {
        var sponsorships = new AccountingSponsorshipRepository(Uow);
        var firm = NewId("firm");
        var client = NewId("client");
        var relationship = await SeedRelationshipAsync(firm, client);
        var id = NewId("sp");

        await sponsorships.CreateAsync(new AccountingSponsorship
        {
            Id = id, AccountingRelationshipId = relationship, AccountingTenantId = firm, ClientTenantId = client,
            Status = AccountingSponsorshipStatus.Requested, RequestedByUserId = NewId("user"), RequestedUtc = DateTimeOffset.UtcNow,
        }, Ct);
        // The lookup is scoped to the client tenant as well as to the id.
        Assert.Equal(AccountingSponsorshipStatus.Requested, (await sponsorships.GetByIdForClientAsync(id, client, Ct))!.Status);

        // Approval moves the Requested record straight to the Active status that is passed in.
        Assert.True(await sponsorships.TryApproveAsync(id, NewId("user"), AccountingSponsorshipStatus.Active, null, Ct));
        Assert.Single(await sponsorships.ListPotentiallyEffectiveForClientAsync(client, DateTimeOffset.UtcNow, Ct));
        Assert.Equal(relationship, (await sponsorships.GetOpenForRelationshipAsync(relationship, firm, Ct))!.AccountingRelationshipId);
        Assert.True(await sponsorships.TryEndAsync(id, DateTimeOffset.UtcNow, Ct));
        // After TryEndAsync at the current time, the sponsorship no longer counts as open for that
        // client.
        Assert.Empty(await sponsorships.ListOpenForClientAsync(client, DateTimeOffset.UtcNow, Ct));
    }

    [Fact]
    public async Task ProcessingPoolAllowanceAndConsumption()
    {
        var admin = new AccountingProcessingAdministrationRepository(Uow);
        var processing = new AccountingProcessingRepository(Uow);
        var reads = new AccountingProcessingReadRepository(Uow);
        var firm = NewId("firm");
        var relationship = await SeedRelationshipAsync(firm, NewId("client"));

        // Pool credits add up across calls: 10 + 5 = 15 ingestion credits and 2 + 0 = 2 reprocess
        // credits.
        await admin.CreditPoolAsync(firm, 10, 2, Ct);
        await admin.CreditPoolAsync(firm, 5, 0, Ct);
        var pool = await reads.GetPoolAsync(firm, Ct);
        Assert.Equal((15, 2), (pool.RemainingIngestionCredits, pool.RemainingReprocessCredits));

        // The relationship gets an allowance of 3 ingestion credits for this period key.
        Assert.True(await admin.SetMonthlyIngestionAllowanceAsync(relationship, firm, "2025-02", 3, Ct));
        Assert.True(await processing.TryConsumeIngestionAsync(relationship, firm, "2025-02", 2, "doc-1", Ct));
        // A second consumption of 2 for the same document still returns true but is not charged
        // again, so consumed stays at 2 of the 3-credit limit.
        Assert.True(await processing.TryConsumeIngestionAsync(relationship, firm, "2025-02", 2, "doc-1", Ct));
        var allowance = (await reads.GetAllowanceAsync(relationship, "2025-02", Ct))!;
        Assert.Equal((3, 2), (allowance.IngestionCreditLimit, allowance.ConsumedIngestionCredits));
        // Only one relationship used the allowance, so the firm-wide usage list has one row.
        Assert.Single(await reads.ListAllowanceUsageForFirmAsync(firm, "2025-02", Ct));
    }

    [Fact]
    public async Task SubscriptionCustomerBindingGrantAndCapacity()
    {
        var subscriptions = new AccountingSubscriptionRepository(Uow);
        var firm = NewId("firm");
        var start = new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        // The customer id and the subscription id are bound to the firm in two steps; the
        // subscription id then resolves back to the firm.
        await subscriptions.EnsureCustomerAsync(firm, "cus_1" + firm, Ct);
        Assert.True(await subscriptions.TryBindSubscriptionAsync(firm, "cus_1" + firm, "sub_" + firm, Ct));
        Assert.Equal(firm, (await subscriptions.GetBySubscriptionIdAsync("sub_" + firm, Ct))!.AccountingTenantId);
        // A freshly bound subscription is not set to cancel at period end.
        Assert.False((await subscriptions.GetAsync(firm, Ct))!.CancelAtPeriodEnd);

        var grant = new AccountingSubscriptionGrantRequest(firm, "in_" + firm, "sub_" + firm, "pro", start, start.AddMonths(1), 50, 5, 1900, "eur", "evt_" + firm) { IngestionPooled = false };
        Assert.True(await subscriptions.TryRecordGrantAsync(grant, Ct));
        // Recording the same grant a second time returns false, so each grant is recorded only
        // once.
        Assert.False(await subscriptions.TryRecordGrantAsync(grant, Ct));
        // Capacity over the grant's one-month window shows the 50 ingestion credits the grant
        // carries.
        Assert.Equal(50, (await subscriptions.GetCapacityAsync(firm, start, start.AddMonths(1), Ct)).PurchasedIngestionCredits);
    }

    [Fact]
    public async Task KnowledgeCandidatesCarryTheirRequirements()
    {
        var ruleId = Guid.NewGuid();
        // Seeds one rule with a keyword, then one requirement row that limits the regime attribute
        // to normal.
        await Exec("""
            insert into accounting_knowledge_rules (id, code, domain, topic, jurisdiction, title, rule_summary, source_authority,
                source_document, source_reference, valid_from, risk_level, keywords)
            values (@ruleId, @code, 'TaxVat', 'vat', 'PT', 't', 's', 'AT', 'CIVA', 'art. 1', date '2020-01-01', 'low', array['iva'])
            """, new { ruleId, code = NewId("K") });
        await Exec("insert into accounting_knowledge_rule_requirements (rule_id, attribute_key, allowed_values) values (@ruleId, 'regime', array['normal'])", new { ruleId });

        // The query passes jurisdiction pt in lower case while the row stores PT, and the query
        // date falls after the rule's valid_from. At most 50 candidates come back.
        var rules = await new AccountingKnowledgeRepository(Uow).FindCandidatesAsync(
            new KnowledgeQuery("pt", new DateOnly(2025, 1, 1), Keywords: ["iva"]), 50, Ct);

        // Other tests' rules share the table, so the rule is picked out by id before its
        // requirements are checked.
        var rule = Assert.Single(rules, r => r.Id == ruleId);
        Assert.Equal(["normal"], Assert.Single(rule.Requirements).AllowedValues);
    }

    [Fact]
    public async Task ClientHistoryAndActivityRead()
    {
        var tenant = NewId("client");
        var user = NewId("user");
        var document = Guid.NewGuid();
        var from = DateTimeOffset.UtcNow.AddDays(-40);
        // Seeds a user, a failed document issued today and a delegated provenance row for that
        // document. The relationship id is a bare literal, not a seeded relationship.
        await Exec("insert into \"user\" (id, email, name) values (@user, @email, 'Ana')", new { user, email = user + "@x.pt" });
        await Exec("insert into document_files (id, tenant_id, user_id, status, doc_type, issue_date) values (@document, @tenant, @user, 'failed', 'FT', current_date)",
            new { document, tenant, user });
        await Exec("insert into document_delegated_provenance (document_file_id, accounting_relationship_id, actor_user_id) values (@document, 'rel', @user)", new { document, user });

        var history = new AccountingClientHistoryRepository(Uow);
        // The window runs from 40 days ago to tomorrow, so today's document lands in a single
        // arrival row with one received.
        Assert.Equal(1, Assert.Single(await history.ListDocumentArrivalsAsync(tenant, from, DateTimeOffset.UtcNow.AddDays(1), Ct)).Received);
        Assert.Single(await history.ListProcessingFlowAsync(tenant, from, DateTimeOffset.UtcNow.AddDays(1), Ct));
        // This window ends now and no request is open, so OpenNow is 0.
        Assert.Equal(0, (await history.GetRequestHistoryAsync(tenant, from, DateTimeOffset.UtcNow, Ct)).State.OpenNow);

        var page = await new AccountingClientActivityRepository(Uow).ListAsync(new AccountingClientActivityFilter { TenantId = tenant, Page = 1, PageSize = 10 }, Ct);
        // The activity item takes its actor name from the seeded user row, and the page total is
        // 1.
        Assert.Equal(("Ana", 1), (Assert.Single(page.Items).ActorName, page.Total));
    }
}
