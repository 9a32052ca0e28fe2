/*
 * Reads and writes, through Dapper, the data an admin view uses to choose, pace and record emails
 * to users: per-user activity and document statistics, company memberships, the email log and
 * last-login stamps. Every method runs its SQL on the unit of work's connection and passes its
 * transaction, so each call joins whatever transaction the caller has opened. All methods except
 * ListCompaniesAsync first run EnsureSchemaAsync, which adds the last_login_utc column and the
 * email events table and index if they are missing; ListCompaniesAsync reads neither. The document
 * statistics count only rows whose lowercased doc_type is 'fatura' or 'recibo'. They date each row
 * by the first non-null of status_updated_utc, updated_utc, detected_utc and created_utc.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Communication;

namespace PririVel.Infrastructure.Persistence;

public sealed class AdminUserCommunicationRepository : IAdminUserCommunicationRepository
{
    /// <summary>
    /// Supplies both the connection and the transaction; nothing here opens, commits or disposes
    /// them, so the caller owns their lifetime.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public AdminUserCommunicationRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<AdminCommunicationProfile?> GetProfileAsync(string userId, CancellationToken ct)
    {
        // The schema has to exist before the query runs, because the SELECT reads
        // up.last_login_utc, and on a database without that column the statement would fail.
        await EnsureSchemaAsync(ct);

        // Each figure is a correlated subquery. A user with no documents gets 0 from every COUNT,
        // and a null LastProcessedUtc. TotalAmount is wrapped in COALESCE because SUM over no rows
        // yields NULL. LastActivityUtc falls back to u.updated_utc when there is no profile row or
        // no recorded login. SelectedPlan is the plan of the most recently updated billing row
        // among the user's tenants, with null update times sorted last: tenant A updated yesterday
        // and tenant B with a null updated_utc gives A's plan.
        const string sql = @"
    SELECT
        u.id AS UserId,
        u.name AS Name,
        u.email AS Email,
        u.created_utc AS CreatedUtc,
        up.last_login_utc AS LastLoginUtc,
        COALESCE(up.last_login_utc, u.updated_utc) AS LastActivityUtc,
        (
            SELECT COUNT(DISTINCT tu.tenant_id)
            FROM tenant_users tu
            WHERE tu.user_id = u.id
        ) AS CompaniesCount,
        (
            SELECT COUNT(*)
            FROM tenant_drive_connections dc
            WHERE dc.user_id = u.id
              AND dc.is_enabled = true
        ) AS DriveConnectedCompaniesCount,
        (
            SELECT COUNT(*)
            FROM document_files f
            WHERE f.user_id = u.id
              AND lower(COALESCE(f.doc_type, '')) = 'fatura'
        ) AS TotalInvoices,
        (
            SELECT COUNT(*)
            FROM document_files f
            WHERE f.user_id = u.id
              AND lower(COALESCE(f.doc_type, '')) = 'recibo'
        ) AS TotalReceipts,
        COALESCE((
            SELECT SUM(COALESCE(f.total_amount, 0))
            FROM document_files f
            WHERE f.user_id = u.id
              AND lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
        ), 0) AS TotalAmount,
        (
            SELECT COUNT(*)
            FROM document_files f
            WHERE f.user_id = u.id
              AND lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
              AND COALESCE(f.status_updated_utc, f.updated_utc, f.detected_utc, f.created_utc) >= (now() - interval '30 days')
        ) AS DocumentsLast30Days,
        (
            SELECT COUNT(*)
            FROM document_files f
            WHERE f.user_id = u.id
              AND lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
              AND lower(f.status::text) = 'failed'
              AND COALESCE(f.status_updated_utc, f.updated_utc, f.detected_utc, f.created_utc) >= (now() - interval '30 days')
        ) AS FailedLast30Days,
        (
            SELECT MAX(COALESCE(f.status_updated_utc, f.updated_utc, f.detected_utc, f.created_utc))
            FROM document_files f
            WHERE f.user_id = u.id
              AND lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
        ) AS LastProcessedUtc,
        (
            SELECT tb.plan_key
            FROM tenant_billing tb
            JOIN tenant_users tu ON tu.tenant_id = tb.tenant_id
            WHERE tu.user_id = u.id
            ORDER BY tb.updated_utc DESC NULLS LAST
            LIMIT 1
        ) AS SelectedPlan
    FROM ""user"" u
    LEFT JOIN user_profiles up ON up.user_id = u.id
    WHERE u.id = @UserId;";

        // Yields null when no user has this id; the LEFT JOIN keeps users who have no
        // user_profiles row.
        return await _uow.Connection.QuerySingleOrDefaultAsync<AdminCommunicationProfile>(
            new CommandDefinition(sql, new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
    }

    public async Task<List<AdminCommunicationCompanyRow>> ListCompaniesAsync(string userId, CancellationToken ct)
    {
        // Produces one row per membership. The LEFT JOINs keep memberships whose tenant, billing
        // or drive row is missing, and DriveConnected becomes false when no drive connection
        // exists for that user and tenant. The display name prefers company_name over name.
        // Sorting by tenant id after the name keeps the order fixed when two names tie.
        const string sql = @"
    SELECT
        tu.tenant_id AS TenantId,
        COALESCE(t.company_name, t.name) AS TenantName,
        tu.role::text AS Role,
        tb.plan_key AS PlanKey,
        COALESCE(dc.is_enabled, false) AS DriveConnected
    FROM tenant_users tu
    LEFT JOIN tenant t ON t.id = tu.tenant_id
    LEFT JOIN tenant_billing tb ON tb.tenant_id = tu.tenant_id
    LEFT JOIN tenant_drive_connections dc ON dc.tenant_id = tu.tenant_id AND dc.user_id = tu.user_id
    WHERE tu.user_id = @UserId
    ORDER BY COALESCE(t.company_name, t.name), tu.tenant_id;";

        // The list is built from the query result here, so the caller gets a list even when the
        // user has no memberships: it is simply empty.
        return (await _uow.Connection.QueryAsync<AdminCommunicationCompanyRow>(
            new CommandDefinition(sql, new { UserId = userId }, _uow.Transaction, cancellationToken: ct))).ToList();
    }

    public async Task<List<AdminCommunicationEmailLogRow>> ListRecentEmailsAsync(string userId, int limit, CancellationToken ct)
    {
        // Creates the events table if needed so the SELECT does not fail on a fresh database; a
        // user with no events yields an empty list.
        await EnsureSchemaAsync(ct);

        // Newest first, capped at limit. The (user_id, sent_utc DESC) index created in
        // EnsureSchemaAsync matches this filter and order. body_html is stored but not read back
        // here.
        const string sql = @"
    SELECT
        sent_utc AS SentUtc,
        template_key AS TemplateKey,
        subject AS Subject,
        sent_by_user_id AS SentByUserId
    FROM admin_user_email_events
    WHERE user_id = @UserId
    ORDER BY sent_utc DESC
    LIMIT @Limit;";

        return (await _uow.Connection.QueryAsync<AdminCommunicationEmailLogRow>(
            new CommandDefinition(sql, new { UserId = userId, Limit = limit }, _uow.Transaction, cancellationToken: ct))).ToList();
    }

    public async Task LogEmailSentAsync(string userId, string templateKey, string subject, string bodyHtml, string? sentByUserId, CancellationToken ct)
    {
        // The insert needs the events table, which EnsureSchemaAsync creates on first use.
        await EnsureSchemaAsync(ct);

        // id and sent_utc are not supplied, so they take the table defaults, gen_random_uuid() and
        // now(). sent_by_user_id may be null. The foreign key makes the insert fail when userId
        // has no row in "user".
        const string sql = @"
    INSERT INTO admin_user_email_events (
        user_id,
        template_key,
        subject,
        body_html,
        sent_by_user_id
    ) VALUES (
        @UserId,
        @TemplateKey,
        @Subject,
        @BodyHtml,
        @SentByUserId
    );";

        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new
            {
                UserId = userId,
                TemplateKey = templateKey,
                Subject = subject,
                BodyHtml = bodyHtml,
                SentByUserId = sentByUserId
            }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Covers all users rather than one, and returns at most limit rows.
    /// </summary>
    public async Task<List<AdminCommunicationCandidateProfile>> ListCommunicationCandidatesAsync(int limit, CancellationToken ct)
    {
        // Ensures the events table and the last_login_utc column exist before the query, because
        // the emails CTE and the final SELECT read them.
        await EnsureSchemaAsync(ct);

        // Each CTE except billing groups by user_id, so every LEFT JOIN matches at most one row
        // per user. Billing keeps one row per tenant and the join picks rn = 1, the most recently
        // updated one. Month buckets compare date_trunc('month') of the activity time with the
        // current month and the month before: with now() in March, a document dated 20 February
        // counts as previous month and one dated 3 March as current. The emails CTE keeps the
        // latest send of any template, plus the latest per template key, compared in lower case.
        const string sql = @"
    WITH docs AS (
        SELECT
            f.user_id AS user_id,
            COUNT(*) FILTER (WHERE lower(COALESCE(f.doc_type, '')) = 'fatura') AS total_invoices,
            COUNT(*) FILTER (WHERE lower(COALESCE(f.doc_type, '')) = 'recibo') AS total_receipts,
            COALESCE(SUM(COALESCE(f.total_amount, 0)) FILTER (WHERE lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')), 0) AS total_amount,
            COUNT(*) FILTER (
                WHERE lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
                  AND COALESCE(f.status_updated_utc, f.updated_utc, f.detected_utc, f.created_utc) >= (now() - interval '30 days')
            ) AS docs_last_30_days,
            COUNT(*) FILTER (
                WHERE lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
                  AND lower(COALESCE(f.status::text, '')) = 'failed'
                  AND COALESCE(f.status_updated_utc, f.updated_utc, f.detected_utc, f.created_utc) >= (now() - interval '30 days')
            ) AS failed_last_30_days,
            COUNT(*) FILTER (
                WHERE lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
                  AND date_trunc('month', COALESCE(f.status_updated_utc, f.updated_utc, f.detected_utc, f.created_utc))
                      = date_trunc('month', now())
            ) AS docs_current_month,
            COUNT(*) FILTER (
                WHERE lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
                  AND date_trunc('month', COALESCE(f.status_updated_utc, f.updated_utc, f.detected_utc, f.created_utc))
                      = (date_trunc('month', now()) - interval '1 month')
            ) AS docs_previous_month,
            MAX(COALESCE(f.status_updated_utc, f.updated_utc, f.detected_utc, f.created_utc)) FILTER (
                WHERE lower(COALESCE(f.doc_type, '')) IN ('fatura', 'recibo')
            ) AS last_processed_utc
        FROM document_files f
        GROUP BY f.user_id
    ),
    companies AS (
        SELECT
            tu.user_id,
            COUNT(DISTINCT tu.tenant_id) AS companies_count
        FROM tenant_users tu
        GROUP BY tu.user_id
    ),
    drive AS (
        SELECT
            dc.user_id,
            COUNT(*) FILTER (WHERE dc.is_enabled = true) AS drive_connected_companies_count
        FROM tenant_drive_connections dc
        GROUP BY dc.user_id
    ),
    billing AS (
        SELECT
            tu.user_id,
            tb.plan_key,
            ROW_NUMBER() OVER (PARTITION BY tu.user_id ORDER BY tb.updated_utc DESC NULLS LAST) AS rn
        FROM tenant_users tu
        JOIN tenant_billing tb ON tb.tenant_id = tu.tenant_id
    ),
    emails AS (
        SELECT
            e.user_id,
            MAX(e.sent_utc) AS last_any_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'feedback') AS last_feedback_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'onboard-company') AS last_onboard_company_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'we-miss-you') AS last_we_miss_you_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'plan-optimization') AS last_plan_optimization_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'data-quality') AS last_data_quality_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'first-value') AS last_first_value_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'low-usage') AS last_low_usage_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'month-close') AS last_month_close_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'accountant-ready') AS last_accountant_ready_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'feature-education') AS last_feature_education_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'growth-trigger') AS last_growth_trigger_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'no-company') AS last_no_company_email_sent_utc,
            MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = 'consistency') AS last_consistency_email_sent_utc
        FROM admin_user_email_events e
        GROUP BY e.user_id
    )
    SELECT
        u.id AS UserId,
        u.name AS Name,
        u.email AS Email,
        u.created_utc AS CreatedUtc,
        up.last_login_utc AS LastLoginUtc,
        COALESCE(up.last_login_utc, u.updated_utc) AS LastActivityUtc,
        COALESCE(c.companies_count, 0) AS CompaniesCount,
        COALESCE(d.drive_connected_companies_count, 0) AS DriveConnectedCompaniesCount,
        COALESCE(doc.total_invoices, 0) AS TotalInvoices,
        COALESCE(doc.total_receipts, 0) AS TotalReceipts,
        COALESCE(doc.total_amount, 0) AS TotalAmount,
        COALESCE(doc.docs_last_30_days, 0) AS DocumentsLast30Days,
        COALESCE(doc.failed_last_30_days, 0) AS FailedLast30Days,
        COALESCE(doc.docs_current_month, 0) AS DocumentsCurrentMonth,
        COALESCE(doc.docs_previous_month, 0) AS DocumentsPreviousMonth,
        doc.last_processed_utc AS LastProcessedUtc,
        b.plan_key AS SelectedPlan,
        em.last_any_email_sent_utc AS LastAnyEmailSentUtc,
        em.last_feedback_email_sent_utc AS LastFeedbackEmailSentUtc,
        em.last_onboard_company_email_sent_utc AS LastOnboardCompanyEmailSentUtc,
        em.last_we_miss_you_email_sent_utc AS LastWeMissYouEmailSentUtc,
        em.last_plan_optimization_email_sent_utc AS LastPlanOptimizationEmailSentUtc,
        em.last_data_quality_email_sent_utc AS LastDataQualityEmailSentUtc,
        em.last_first_value_email_sent_utc AS LastFirstValueEmailSentUtc,
        em.last_low_usage_email_sent_utc AS LastLowUsageEmailSentUtc,
        em.last_month_close_email_sent_utc AS LastMonthCloseEmailSentUtc,
        em.last_accountant_ready_email_sent_utc AS LastAccountantReadyEmailSentUtc,
        em.last_feature_education_email_sent_utc AS LastFeatureEducationEmailSentUtc,
        em.last_growth_trigger_email_sent_utc AS LastGrowthTriggerEmailSentUtc,
        em.last_no_company_email_sent_utc AS LastNoCompanyEmailSentUtc,
        em.last_consistency_email_sent_utc AS LastConsistencyEmailSentUtc
    FROM ""user"" u
    LEFT JOIN user_profiles up ON up.user_id = u.id
    LEFT JOIN companies c ON c.user_id = u.id
    LEFT JOIN drive d ON d.user_id = u.id
    LEFT JOIN docs doc ON doc.user_id = u.id
    LEFT JOIN billing b ON b.user_id = u.id AND b.rn = 1
    LEFT JOIN emails em ON em.user_id = u.id
    ORDER BY COALESCE(up.last_login_utc, u.updated_utc) DESC NULLS LAST, u.created_utc DESC
    LIMIT @Limit;";

        // The SQL orders candidates by last activity, newest first, with users lacking any
        // activity value last and newer sign-ups first on ties.
        return (await _uow.Connection.QueryAsync<AdminCommunicationCandidateProfile>(
            new CommandDefinition(sql, new { Limit = limit }, _uow.Transaction, cancellationToken: ct))).ToList();
    }

    public async Task<AdminCommunicationEmailPaceInfo> GetEmailPaceAsync(string userId, string templateKey, CancellationToken ct)
    {
        // Ensures the events table exists, so a fresh database yields null dates rather than an
        // error.
        await EnsureSchemaAsync(ct);

        // An aggregate without GROUP BY returns exactly one row even for a user with no events,
        // with both dates null, which is why QuerySingleAsync does not throw here. The template
        // key is lowercased on both sides, so 'Feedback' matches rows stored as 'feedback'.
        const string sql = @"
    SELECT
        MAX(e.sent_utc) AS LastAnySentUtc,
        MAX(e.sent_utc) FILTER (WHERE lower(e.template_key) = lower(@TemplateKey)) AS LastTemplateSentUtc
    FROM admin_user_email_events e
    WHERE e.user_id = @UserId;";

        return await _uow.Connection.QuerySingleAsync<AdminCommunicationEmailPaceInfo>(
            new CommandDefinition(sql, new { UserId = userId, TemplateKey = templateKey }, _uow.Transaction, cancellationToken: ct));
    }

    public async Task TouchLastLoginAsync(string userId, CancellationToken ct)
    {
        // Ensures the last_login_utc column exists before the upsert writes to it.
        await EnsureSchemaAsync(ct);

        // Upserts on user_id. The first call creates the profile row with the login time. Later
        // calls overwrite last_login_utc and also bump updated_utc. ON CONFLICT (user_id) requires
        // a unique constraint or unique index on user_profiles.user_id.
        const string sql = @"
    INSERT INTO user_profiles (user_id, last_login_utc)
    VALUES (@UserId, now())
    ON CONFLICT (user_id)
    DO UPDATE SET
        last_login_utc = now(),
        updated_utc = now();";

        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
    }

    // Minimal migration guard for fresh databases where only core baseline may be applied.
    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        // Every statement is guarded with IF NOT EXISTS, so repeat runs change nothing. They run
        // as one multi-statement command inside the caller's transaction on each call that uses
        // it. The ON DELETE CASCADE removes a user's email events when the user row is deleted.
        const string sql = @"
    ALTER TABLE user_profiles
    ADD COLUMN IF NOT EXISTS last_login_utc timestamptz NULL;

    CREATE TABLE IF NOT EXISTS admin_user_email_events (
        id uuid DEFAULT gen_random_uuid() PRIMARY KEY,
        user_id text NOT NULL,
        template_key text NOT NULL,
        subject text NOT NULL,
        body_html text NOT NULL,
        sent_by_user_id text NULL,
        sent_utc timestamptz DEFAULT now() NOT NULL,
        CONSTRAINT admin_user_email_events_user_fk
            FOREIGN KEY (user_id)
            REFERENCES ""user""(id)
            ON DELETE CASCADE
    );

    CREATE INDEX IF NOT EXISTS ix_admin_user_email_events_user_sent
        ON admin_user_email_events (user_id, sent_utc DESC);";

        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, null, _uow.Transaction, cancellationToken: ct));
    }
}
