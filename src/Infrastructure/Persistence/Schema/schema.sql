-- PririVel database schema (PostgreSQL 15).
-- Written from the SQL in src/: every table, column, key and index that the repositories read and
-- write, in its plainest working form. Idempotent: the start and the tests apply it on every run
-- (DatabaseSchema.ApplyAsync), so every statement is CREATE ... IF NOT EXISTS or equivalent.
-- Enumerations are stored as text (the code writes and compares their names). Where the SQL casts to
-- a named type (invoice_file_status, tenant_user_role, ...), that name is a domain over text, so both
-- cast and uncast statements work. Timestamps are timestamptz; "*_date" columns are date, save
-- document_files.issue_date and payment_due_date and document_lines.mov_date and amount_date:
-- statements read them uncast into DateTime, and Npgsql reads a date as DateOnly, so they are timestamp.
-- No seed rows: every table the code reads is written by the code or filled from outside (platform
-- administrators, e-Fatura message store, knowledge catalogue; see the README), and an empty plan
-- catalogue falls back to the configured plans.

-- ---------------------------------------------------------------------------
-- Schemas, extensions, functions and enumeration domains
-- ---------------------------------------------------------------------------
CREATE EXTENSION IF NOT EXISTS unaccent;
-- unaccent() is only STABLE; the search predicates need an IMMUTABLE wrapper.
CREATE OR REPLACE FUNCTION public.immutable_unaccent(text) RETURNS text
    LANGUAGE sql IMMUTABLE PARALLEL SAFE STRICT
    AS $$ SELECT public.unaccent('public.unaccent'::regdictionary, $1) $$;
CREATE SCHEMA IF NOT EXISTS metrics;
CREATE SCHEMA IF NOT EXISTS delivery;
DO $$
DECLARE d text;
BEGIN
    FOREACH d IN ARRAY ARRAY['invoice_file_status', 'invoice_file_source', 'document_source', 'tenant_user_role',
        'tenant_invite_status', 'stripe_subscription_status', 'invoice_drive_reprocess_job_status',
        'bank_statement_import_status']
    LOOP
        IF NOT EXISTS (SELECT 1 FROM pg_type WHERE typname = d AND typnamespace = 'public'::regnamespace) THEN
            EXECUTE format('CREATE DOMAIN public.%I AS text', d);
        END IF;
    END LOOP;
END $$;

-- ---------------------------------------------------------------------------
-- Tenants, users and platform administration
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS "user" (
    id text NOT NULL,
    disabled_utc timestamptz,
    email text,
    email_confirmed_utc timestamptz,
    name text,
    picture_url text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_user_lower_email ON "user" (lower(email));
CREATE TABLE IF NOT EXISTS user_credentials (
    user_id text NOT NULL,
    password_hash text,
    password_updated_utc timestamptz,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (user_id)
);
CREATE TABLE IF NOT EXISTS user_profiles (
    user_id text NOT NULL,
    country_code text,
    hide_failed_documents boolean,
    last_login_utc timestamptz,
    nif text,
    phone text,
    welcome_email_sent_utc timestamptz,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (user_id)
);
CREATE TABLE IF NOT EXISTS user_email_confirmations (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    user_id text,
    consumed_at_utc timestamptz,
    expires_at_utc timestamptz,
    token_hash text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS user_password_resets (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    user_id text,
    consumed_at_utc timestamptz,
    expires_at_utc timestamptz,
    token_hash text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS user_refresh_tokens (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    user_id text,
    absolute_expires_utc timestamptz,
    device_label text,
    expires_utc timestamptz,
    family_id uuid,
    revoked_utc timestamptz,
    rotated_utc timestamptz,
    token_hash text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS tenant (
    id text NOT NULL,
    address text,
    business_name text,
    city text,
    closure_state text DEFAULT 'active',
    company_name text,
    country_code text,
    entity_type text,
    name text,
    nif text,
    postal_code text,
    software_certification_number text,
    software_id text,
    software_version text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_tenants_nif ON tenant (nif);
CREATE TABLE IF NOT EXISTS tenant_users (
    tenant_id text NOT NULL,
    user_id text NOT NULL,
    role text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (tenant_id, user_id)
);
CREATE TABLE IF NOT EXISTS tenant_invites (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    accepted_utc timestamptz,
    email text,
    expires_at_utc timestamptz,
    role text,
    status text,
    token text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS tenant_billing (
    tenant_id text NOT NULL,
    cancel_at_period_end boolean DEFAULT false,
    current_period_end_utc timestamptz,
    last_stripe_subscription_event_created_utc timestamptz,
    last_stripe_subscription_event_id text,
    pending_plan_effective_utc timestamptz,
    pending_plan_key text,
    plan_key text,
    status text,
    stripe_customer_id text,
    stripe_subscription_id text,
    user_limit integer,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (tenant_id)
);
CREATE TABLE IF NOT EXISTS tenant_closures (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    finalized_utc timestamptz,
    reactivate_until_utc timestamptz,
    reactivated_by_user_id text,
    reactivated_utc timestamptz,
    reason text,
    requested_by_user_id text,
    requested_utc timestamptz,
    status text,
    steps jsonb DEFAULT '{}'::jsonb,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS tenant_usage_monthly (
    tenant_id text NOT NULL,
    year_month text NOT NULL,
    invoices_from_reprocess integer DEFAULT 0,
    invoices_ingested integer DEFAULT 0,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (tenant_id, year_month)
);
CREATE TABLE IF NOT EXISTS tenant_drive_connections (
    tenant_id text NOT NULL,
    user_id text,
    is_enabled boolean DEFAULT true,
    root_folder_id text,
    root_folder_name text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (tenant_id)
);
-- tenant_user_rules, src_so_xml_files and document_matches are only read (legacy Drive rules and
-- imported files); nothing in this library writes them.
CREATE TABLE IF NOT EXISTS tenant_user_rules (
    tenant_id text NOT NULL,
    user_id text NOT NULL,
    ext_folder_id text,
    ext_path text,
    PRIMARY KEY (tenant_id, user_id)
);
CREATE TABLE IF NOT EXISTS google_oauth_tokens (
    tenant_id text NOT NULL,
    user_id text NOT NULL,
    access_token text,
    access_token_expires_at_utc timestamptz,
    id_token text,
    refresh_token text,
    token_type text,
    updated_at_utc timestamptz DEFAULT now(),
    PRIMARY KEY (tenant_id, user_id)
);
CREATE TABLE IF NOT EXISTS pending_attention_views (
    tenant_id text NOT NULL,
    user_id text NOT NULL,
    last_viewed_utc timestamptz,
    PRIMARY KEY (tenant_id, user_id)
);
CREATE TABLE IF NOT EXISTS upload_tickets (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    completed_utc timestamptz,
    delegated boolean DEFAULT false,
    expires_utc timestamptz,
    fingerprint text,
    kind text,
    lease_expires_utc timestamptz,
    lease_token uuid,
    max_bytes integer,
    resource_id text,
    secret_hash text,
    status text,
    technical_status text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS platform_admins (
    user_id text NOT NULL,
    role text,
    PRIMARY KEY (user_id)
);
CREATE TABLE IF NOT EXISTS platform_audit_events (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    action text,
    actor_user_id text,
    metadata_json jsonb,
    occurred_utc timestamptz,
    target_id text,
    target_type text,
    PRIMARY KEY (id)
);
-- Also created by AdminUserCommunicationRepository.EnsureSchemaAsync; keep the two identical.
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
        REFERENCES "user"(id)
        ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_admin_user_email_events_user_sent
    ON admin_user_email_events (user_id, sent_utc DESC);

-- ---------------------------------------------------------------------------
-- OAuth authorization server
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS oauth_clients (
    client_id text NOT NULL,
    display_name text,
    kind text,
    metadata_expires_utc timestamptz,
    metadata_fetched_utc timestamptz,
    metadata_url text,
    redirect_uris jsonb,
    secret_hashes jsonb DEFAULT '[]'::jsonb,
    status text,
    PRIMARY KEY (client_id)
);
CREATE TABLE IF NOT EXISTS oauth_authorization_requests (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    user_id text,
    client_id text,
    code_challenge text,
    code_challenge_method text,
    decided_utc timestamptz,
    expires_utc timestamptz,
    redirect_uri text,
    resource text,
    scopes text[],
    state text,
    status text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS oauth_authorization_codes (
    code_hash text NOT NULL,
    code_challenge text,
    consumed_utc timestamptz,
    expires_utc timestamptz,
    grant_id uuid,
    redirect_uri text,
    request_id uuid,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (code_hash)
);
CREATE TABLE IF NOT EXISTS oauth_grants (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    user_id text,
    client_id text,
    last_used_utc timestamptz,
    resource text,
    revoked_reason text,
    revoked_utc timestamptz,
    scopes text[],
    status text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS oauth_refresh_tokens (
    token_hash text NOT NULL,
    consumed_utc timestamptz,
    expires_utc timestamptz,
    family_id uuid,
    grant_id uuid,
    replaced_by_hash text,
    revoked_utc timestamptz,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (token_hash)
);

-- ---------------------------------------------------------------------------
-- Accounting firms, relationships and the assistant
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS accounting_firm_profiles (
    tenant_id text NOT NULL,
    created_by_user_id text,
    origin text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (tenant_id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_accounting_firm_profiles_created_by
    ON accounting_firm_profiles (created_by_user_id);
CREATE TABLE IF NOT EXISTS accounting_firm_verifications (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    accounting_tenant_id text,
    claimed_member_number text,
    decided_by_user_id text,
    decided_utc timestamptz,
    decision_reason text,
    evidence_note text,
    member_number text,
    requested_by_user_id text,
    requested_utc timestamptz DEFAULT now(),
    status text,
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_accounting_firm_verifications_open ON accounting_firm_verifications (accounting_tenant_id) WHERE status IN ('requested', 'verified');
CREATE TABLE IF NOT EXISTS accounting_relationships (
    id text NOT NULL,
    accounting_tenant_id text,
    client_granted_capabilities integer DEFAULT 0,
    client_tenant_id text,
    status text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_accounting_relationships_one_open_per_client
    ON accounting_relationships (client_tenant_id) WHERE status IN ('pending', 'active');
CREATE TABLE IF NOT EXISTS accounting_relationship_user_capabilities (
    accounting_relationship_id text NOT NULL,
    user_id text NOT NULL,
    capabilities integer,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (accounting_relationship_id, user_id)
);
CREATE TABLE IF NOT EXISTS accounting_sponsorships (
    id text NOT NULL,
    accounting_relationship_id text,
    accounting_tenant_id text,
    approved_by_user_id text,
    client_tenant_id text,
    decided_by_user_id text,
    ended_utc timestamptz,
    requested_by_user_id text,
    requested_utc timestamptz,
    scheduled_for_utc timestamptz,
    status text,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_accounting_sponsorships_one_open_per_client
    ON accounting_sponsorships (client_tenant_id) WHERE status IN ('requested', 'scheduled', 'active');
CREATE TABLE IF NOT EXISTS accounting_attention_feedback (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    accounting_tenant_id text,
    actor_user_id text,
    category text,
    client_tenant_id text,
    evidence_fingerprint text,
    expires_utc timestamptz,
    kind text,
    snoozed_count integer,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_accounting_attention_feedback_snooze ON accounting_attention_feedback (accounting_tenant_id, client_tenant_id, category, actor_user_id) WHERE kind = 'snooze';
CREATE UNIQUE INDEX IF NOT EXISTS ux_accounting_attention_feedback_not_applicable ON accounting_attention_feedback (accounting_tenant_id, client_tenant_id, category) WHERE kind = 'not_applicable';
CREATE TABLE IF NOT EXISTS accounting_client_plans (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    accounting_tenant_id text,
    billing_interval text DEFAULT 'monthly',
    currency text,
    description text,
    is_active boolean DEFAULT true,
    max_client_users integer,
    monthly_bank_imports integer,
    monthly_bank_lines integer,
    monthly_ingestion_allowance integer,
    name text,
    price_amount numeric,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_accounting_client_plans_name
    ON accounting_client_plans (accounting_tenant_id, lower(name));
CREATE TABLE IF NOT EXISTS accounting_client_plan_assignments (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    accounting_relationship_id text,
    accounting_tenant_id text,
    assigned_by_user_id text,
    assigned_utc timestamptz DEFAULT now(),
    billing_interval text,
    client_plan_id uuid,
    currency text,
    ended_by_user_id text,
    ended_utc timestamptz,
    max_client_users integer,
    monthly_bank_imports integer,
    monthly_bank_lines integer,
    monthly_ingestion_allowance integer,
    plan_name text,
    price_amount numeric,
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS accounting_client_processing_allowances (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    accounting_relationship_id text,
    consumed_ingestion_credits integer DEFAULT 0,
    ingestion_credit_limit integer,
    year_month text,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_accounting_client_processing_allowances_month ON accounting_client_processing_allowances (accounting_relationship_id, year_month);
CREATE TABLE IF NOT EXISTS accounting_processing_pools (
    accounting_tenant_id text NOT NULL,
    remaining_ingestion_credits integer DEFAULT 0,
    remaining_reprocess_credits integer DEFAULT 0,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (accounting_tenant_id)
);
CREATE TABLE IF NOT EXISTS accounting_processing_consumptions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    accounting_relationship_id text,
    accounting_tenant_id text,
    consumed_utc timestamptz DEFAULT now(),
    grant_id uuid,
    kind text,
    quantity integer,
    reference_id text,
    year_month text,
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS accounting_free_monthly_grants (
    accounting_tenant_id text NOT NULL,
    year_month text NOT NULL,
    ingestion_credits integer,
    PRIMARY KEY (accounting_tenant_id, year_month)
);
CREATE TABLE IF NOT EXISTS accounting_subscriptions (
    accounting_tenant_id text NOT NULL,
    cancel_at_period_end boolean DEFAULT false,
    current_period_end_utc timestamptz,
    current_period_start_utc timestamptz,
    last_stripe_event_created_utc timestamptz,
    last_stripe_event_id text,
    pending_plan_key text,
    plan_key text,
    status text,
    stripe_customer_id text,
    stripe_subscription_id text,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (accounting_tenant_id)
);
CREATE TABLE IF NOT EXISTS accounting_subscription_grants (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    accounting_tenant_id text,
    amount_paid_minor bigint,
    currency text,
    granted_utc timestamptz DEFAULT now(),
    ingestion_credits integer,
    ingestion_pooled boolean DEFAULT false,
    period_end_utc timestamptz,
    period_start_utc timestamptz,
    plan_key text,
    reprocess_credits integer,
    stripe_event_id text,
    stripe_invoice_id text,
    stripe_subscription_id text,
    PRIMARY KEY (id)
);
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'ux_accounting_subscription_grants_invoice') THEN
        ALTER TABLE accounting_subscription_grants
            ADD CONSTRAINT ux_accounting_subscription_grants_invoice UNIQUE (stripe_invoice_id);
    END IF;
END $$;
CREATE TABLE IF NOT EXISTS accounting_subscription_plan_pins (
    accounting_tenant_id text NOT NULL,
    pinned_by_user_id text,
    pinned_utc timestamptz DEFAULT now(),
    plan_version_id uuid,
    PRIMARY KEY (accounting_tenant_id)
);
CREATE TABLE IF NOT EXISTS assistant_conversations (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    accounting_tenant_id text,
    client_tenant_id text,
    created_by_user_id text,
    last_message_utc timestamptz,
    message_count integer,
    title text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS assistant_messages (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    answer_kind text,
    client_message_id uuid,
    client_refs text[],
    content text,
    conversation_id uuid,
    evidence_state text,
    reply_to_message_id uuid,
    role text,
    sequence_no integer,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);

-- ---------------------------------------------------------------------------
-- Plans, packages, credits and checkout
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS plans (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    audience text,
    code text,
    created_by_user_id text,
    description text,
    name text,
    status text,
    visibility text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_plans_audience_lower_code ON plans (audience, lower(code));
CREATE TABLE IF NOT EXISTS plan_versions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    archived_utc timestamptz,
    created_by_user_id text,
    currency text,
    limits jsonb DEFAULT '{}'::jsonb,
    notes text,
    plan_id uuid,
    price_amount numeric,
    published_by_user_id text,
    published_utc timestamptz,
    status text DEFAULT 'draft',
    stripe_price_id text,
    stripe_price_id_annual text,
    version integer,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_plan_versions_plan_id_version ON plan_versions (plan_id, version);
CREATE UNIQUE INDEX IF NOT EXISTS ux_plan_versions_one_draft ON plan_versions (plan_id) WHERE status = 'draft';
CREATE UNIQUE INDEX IF NOT EXISTS ux_plan_versions_stripe_price_id ON plan_versions (stripe_price_id) WHERE stripe_price_id IS NOT NULL AND status = 'published';
CREATE UNIQUE INDEX IF NOT EXISTS ux_plan_versions_stripe_price_id_annual ON plan_versions (stripe_price_id_annual) WHERE stripe_price_id_annual IS NOT NULL AND status = 'published';
CREATE TABLE IF NOT EXISTS plan_eligibility (
    plan_id uuid NOT NULL,
    tenant_id text NOT NULL,
    created_by_user_id text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (plan_id, tenant_id)
);
CREATE TABLE IF NOT EXISTS plan_manual_assignments (
    tenant_id text NOT NULL,
    assigned_by_user_id text,
    assigned_utc timestamptz DEFAULT now(),
    audience text,
    plan_id uuid,
    reason text,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (tenant_id)
);
CREATE TABLE IF NOT EXISTS processing_package_definitions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    ingestion_credits integer,
    is_active boolean,
    key text,
    name text,
    notes text,
    price_eur numeric,
    reprocess_credits integer,
    stripe_price_id text,
    type text,
    validity_days integer,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_processing_package_definitions_key ON processing_package_definitions (key);
CREATE TABLE IF NOT EXISTS processing_credit_grants (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    expires_utc timestamptz,
    external_reference text,
    granted_by_user_id text,
    granted_utc timestamptz,
    initial_ingestion_credits integer,
    initial_reprocess_credits integer,
    package_definition_id uuid,
    remaining_ingestion_credits integer,
    remaining_reprocess_credits integer,
    source text,
    target_type text,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS processing_credit_consumptions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    consumed_utc timestamptz,
    grant_id uuid,
    kind text,
    quantity integer,
    reason text,
    reference_id text,
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS tenant_creation_package_definitions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    additional_tenant_slots integer,
    is_active boolean,
    key text,
    name text,
    notes text,
    price_eur numeric,
    stripe_price_id text,
    type text,
    validity_days integer,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_tenant_creation_package_definitions_key ON tenant_creation_package_definitions (key);
CREATE TABLE IF NOT EXISTS tenant_creation_credit_grants (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    expires_utc timestamptz,
    external_reference text,
    granted_by_user_id text,
    granted_utc timestamptz,
    initial_additional_tenant_slots integer,
    package_definition_id uuid,
    remaining_additional_tenant_slots integer,
    source text,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS tenant_creation_credit_allocations (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    created_tenant_id text,
    expires_utc timestamptz,
    grant_id uuid,
    granted_utc timestamptz,
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS tenant_creation_credit_consumptions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    consumed_utc timestamptz,
    created_tenant_id text,
    grant_id uuid,
    quantity integer,
    reason text,
    reference_id text,
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS user_capacity_package_definitions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    additional_user_slots integer,
    is_active boolean,
    key text,
    name text,
    notes text,
    price_eur numeric,
    stripe_price_id text,
    type text,
    validity_days integer,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_user_capacity_package_definitions_key ON user_capacity_package_definitions (key);
CREATE TABLE IF NOT EXISTS user_capacity_credit_grants (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    expires_utc timestamptz,
    external_reference text,
    granted_by_user_id text,
    granted_utc timestamptz,
    initial_additional_user_slots integer,
    package_definition_id uuid,
    remaining_additional_user_slots integer,
    source text,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS user_capacity_credit_consumptions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    consumed_utc timestamptz,
    grant_id uuid,
    quantity integer,
    reason text,
    reference_id text,
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS billing_checkout_fulfillments (
    stripe_session_id text NOT NULL,
    tenant_id text,
    fulfilled_utc timestamptz,
    operation text,
    package_id text,
    reason_code text,
    received_utc timestamptz DEFAULT now(),
    review_required_utc timestamptz,
    status text,
    stripe_event_id text,
    target_type text,
    target_user_id text,
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (stripe_session_id)
);

-- ---------------------------------------------------------------------------
-- Documents, exports and background jobs
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS document_files (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    atcud text,
    attempt_count integer DEFAULT 0,
    confidence numeric,
    content_sha256 text,
    currency text,
    current_file_name text,
    customer_name text,
    customer_nif text,
    delivery_email_status text,
    delivery_lease_owner text,
    delivery_lease_until_utc timestamptz,
    delivery_next_attempt_at timestamptz,
    delivery_pdf_attempts integer DEFAULT 0,
    delivery_pdf_built_utc timestamptz,
    delivery_pdf_error text,
    delivery_pdf_path text,
    delivery_pdf_sha256 text,
    delivery_pdf_started_utc timestamptz,
    delivery_pdf_status text,
    delivery_ready_utc timestamptz,
    detected_utc timestamptz DEFAULT now(),
    doc_type text,
    drive_created_utc timestamptz,
    drive_file_id text,
    drive_folder_id text,
    error_message text,
    extracted_json jsonb,
    file_local_path text,
    file_name text,
    file_url text,
    invoice_number text,
    is_invoice boolean,
    issue_date timestamp,
    issues jsonb,
    last_attempt_utc timestamptz,
    match_type text,
    matched_invoice_line_id uuid,
    net_amount numeric,
    next_attempt_at timestamptz,
    original_file_name text,
    payment_due_date timestamp,
    payment_reference text,
    processing_started_utc timestamptz,
    reprocess_count integer DEFAULT 0,
    resolution_type text,
    retried_at_utc timestamptz,
    source text,
    status text,
    status_updated_utc timestamptz DEFAULT now(),
    supersede_reason text,
    superseded_at_utc timestamptz,
    superseded_by uuid,
    supplier_name text,
    supplier_nif text,
    total_amount numeric,
    vat_amount numeric,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_files_tenant_id_user_id_drive_file_id ON document_files (tenant_id, user_id, drive_file_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_files_tenant_id_user_id_source_current_file_name ON document_files (tenant_id, user_id, source, current_file_name);
CREATE TABLE IF NOT EXISTS document_lines (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    account_balance numeric,
    amount_date timestamp,
    balance numeric,
    buyer_nif text,
    confidence numeric,
    description text,
    discount_amount numeric,
    discount_percent numeric,
    invoice_file_id uuid,
    line_date date,
    line_no integer,
    line_total numeric,
    mov_date timestamp,
    mov_type text,
    movement_key text,
    origin text,
    parse_method text,
    quantity numeric,
    raw_line text,
    service_period_end date,
    service_period_start date,
    unit_price numeric,
    vat_rate numeric,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_lines_tenant_id_user_id_movement_key ON document_lines (tenant_id, user_id, movement_key) WHERE movement_key IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_lines_tenant_id_user_id_invoice_file_id_line_no ON document_lines (tenant_id, user_id, invoice_file_id, line_no);
CREATE TABLE IF NOT EXISTS document_entity_tags (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    confidence numeric,
    created_by_user_id text,
    entity_id uuid,
    entity_type text,
    tag_key text,
    tag_normalized text,
    tag_source text,
    tag_type text,
    tag_value text,
    updated_by_user_id text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_entity_tags_tag ON document_entity_tags (tenant_id, entity_type, entity_id, tag_type, tag_key);
CREATE TABLE IF NOT EXISTS document_delegated_provenance (
    document_file_id uuid NOT NULL,
    accounting_relationship_id text,
    actor_user_id text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (document_file_id)
);
CREATE TABLE IF NOT EXISTS document_drive_mirrors (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    attempt_count integer DEFAULT 0,
    content_sha256 text,
    document_file_id uuid,
    drive_file_id text,
    last_attempt_utc timestamptz,
    last_error text,
    mirrored_at_utc timestamptz,
    status text DEFAULT 'pending',
    target_folder_id text,
    target_month integer,
    target_year integer,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_drive_mirrors_tenant_id_user_id_document_file_id ON document_drive_mirrors (tenant_id, user_id, document_file_id);
CREATE TABLE IF NOT EXISTS document_export_batches (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    artifact_key text,
    artifact_sha256 text,
    artifact_size_bytes bigint,
    error_code text,
    expires_utc timestamptz,
    included_count integer DEFAULT 0,
    item_count integer,
    ready_utc timestamptz,
    request_key text,
    requested_by_tenant_id text,
    requested_by_user_id text,
    selection_mode text DEFAULT 'selected_documents',
    status text DEFAULT 'preparing',
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_export_batches_request_key ON document_export_batches (tenant_id, requested_by_user_id, request_key) WHERE request_key IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_export_batches_incremental_preparing ON document_export_batches (tenant_id, requested_by_tenant_id) WHERE selection_mode = 'new_documents' AND status = 'preparing';
CREATE TABLE IF NOT EXISTS document_export_items (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    batch_id uuid,
    document_file_id uuid,
    entry_name text,
    position integer,
    source_relative_path text,
    status text DEFAULT 'included',
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS document_requests (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    accounting_relationship_id text,
    created_by_user_id text,
    efatura_import_row_id uuid,
    last_reminder_sent_utc timestamptz,
    resolved_document_file_id uuid,
    resolved_match_id uuid,
    resolved_utc timestamptz,
    status text DEFAULT 'open',
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_document_requests_open_row
    ON document_requests (tenant_id, efatura_import_row_id) WHERE status = 'open';
CREATE TABLE IF NOT EXISTS document_matches (
    invoice_file_id uuid
);
CREATE TABLE IF NOT EXISTS src_so_xml_files (
    tenant_id text,
    user_id text,
    file_name text
);
CREATE TABLE IF NOT EXISTS invoice_payment_references (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    created_by_user_id text,
    invoice_file_id uuid,
    payment_reference text,
    source text,
    updated_by_user_id text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_invoice_payment_references_tenant_id_invoice_file_id ON invoice_payment_references (tenant_id, invoice_file_id);
CREATE TABLE IF NOT EXISTS invoice_drive_reprocess_jobs (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    finished_at timestamptz,
    found_total integer DEFAULT 0,
    last_error text,
    month integer,
    new_candidates integer DEFAULT 0,
    processed_fail integer DEFAULT 0,
    processed_ok integer DEFAULT 0,
    skipped_terminal integer DEFAULT 0,
    started_at timestamptz,
    status text DEFAULT 'pending',
    year integer,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS monthly_reconciliation_summary_jobs (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    account_ids jsonb,
    account_scope_hash text,
    attempt_count integer DEFAULT 0,
    completed_utc timestamptz,
    content_sha256 text,
    deterministic_content text,
    drive_file_id text,
    drive_file_name text,
    drive_folder_id text,
    final_content text,
    last_error_code text,
    lease_expires_utc timestamptz,
    period text,
    requested_by_user_id text,
    started_utc timestamptz,
    status text,
    worker_id text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_monthly_reconciliation_summary_jobs_open ON monthly_reconciliation_summary_jobs (tenant_id, requested_by_user_id, period, account_scope_hash) WHERE status IN ('pending', 'processing', 'generated', 'drive_pending');
CREATE TABLE IF NOT EXISTS background_jobs (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    attempt_count integer DEFAULT 0,
    completed_utc timestamptz,
    context_id uuid,
    created_by_user_id text,
    error_code text,
    job_type text,
    lease_expires_utc timestamptz,
    lease_owner text,
    lease_token uuid,
    max_attempts integer,
    next_attempt_utc timestamptz DEFAULT now(),
    payload_version integer,
    progress_current integer DEFAULT 0,
    progress_total integer DEFAULT 0,
    result_reference text,
    started_utc timestamptz,
    status text DEFAULT 'pending',
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_background_jobs_job_type_context_id ON background_jobs (job_type, context_id) WHERE context_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_background_jobs_status_next_attempt_utc ON background_jobs (status, next_attempt_utc);
CREATE TABLE IF NOT EXISTS job_worker_capabilities (
    instance_id text NOT NULL,
    job_type text NOT NULL,
    payload_version integer NOT NULL,
    last_seen_utc timestamptz,
    PRIMARY KEY (instance_id, job_type, payload_version)
);

-- ---------------------------------------------------------------------------
-- Bank statements, reconciliation and the financial ledger
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS bank_statement_upload_files (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    attempt_count integer DEFAULT 0,
    completed_utc timestamptz,
    content_sha256 text,
    currency text,
    error_message text,
    file_local_path text,
    file_url text,
    import_id uuid,
    last_attempt_utc timestamptz,
    metered_firm_tenant_id text,
    metered_lines integer,
    metered_period_start_utc timestamptz,
    mime_type text,
    original_file_name text,
    processing_started_utc timestamptz,
    source_id text,
    source_type text,
    status text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS bank_statement_imports (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    user_id text,
    account_external_ref_hint text,
    ai_model text,
    completed_utc timestamptz,
    currency text,
    discarded_lines integer DEFAULT 0,
    error_message text,
    failed_lines integer DEFAULT 0,
    imported_utc timestamptz,
    ledger_deleted_by_user_id text,
    ledger_deleted_reason text,
    ledger_deleted_utc timestamptz,
    ledger_status text,
    original_file_name text,
    posting_attempt_count integer DEFAULT 0,
    posting_locked_by text,
    posting_started_utc timestamptz,
    processed_lines integer DEFAULT 0,
    prompt_version text,
    raw_json text,
    source_id text,
    source_type text,
    statement_confidence numeric,
    statement_kind text,
    statement_period_end_date date,
    statement_period_start_date date,
    status text,
    total_lines integer DEFAULT 0,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS bank_statement_lines (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    account_balance numeric,
    ai_category text,
    ai_confidence numeric,
    ai_nature text,
    ai_tags_json text,
    amount numeric,
    amount_date date,
    classification_source text,
    classification_version text,
    currency text,
    description text,
    duplicate_of_line_id uuid,
    duplicate_reason text,
    duplicate_score numeric,
    duplicate_status text,
    error_message text,
    excluded_by_user_id text,
    excluded_from_analytics boolean DEFAULT false,
    excluded_reason text,
    excluded_utc timestamptz,
    fallback_movement_key text,
    financial_account_external_ref text,
    financial_transaction_id uuid,
    import_id uuid,
    line_no integer,
    mov_date date,
    mov_type text,
    movement_key text,
    origin text,
    raw_json text,
    reprocess_attempt_count integer DEFAULT 0,
    reprocess_completed_utc timestamptz,
    reprocess_message text,
    reprocess_phase text,
    reprocess_requested_by_user_id text,
    reprocess_requested_utc timestamptz,
    reprocess_started_utc timestamptz,
    reprocess_status text,
    review_status text,
    source_line_no integer,
    source_signature text,
    status text,
    strong_movement_key text,
    weak_similarity_key text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_bank_statement_lines_tenant_id_movement_key ON bank_statement_lines (tenant_id, movement_key) WHERE movement_key IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_bank_statement_lines_tenant_id_import_id_line_no ON bank_statement_lines (tenant_id, import_id, line_no);
CREATE TABLE IF NOT EXISTS bank_statement_duplicate_cleanup_audit (
    tenant_id text,
    action text,
    duplicate_of_line_id uuid,
    executed_by_user_id text,
    executed_utc timestamptz,
    financial_account_id uuid,
    line_id uuid,
    metadata_json text,
    month integer,
    new_excluded_from_analytics boolean,
    new_status text,
    previous_excluded_from_analytics boolean,
    previous_status text,
    reason text,
    year integer
);
CREATE TABLE IF NOT EXISTS fin_conciliation_imports (
    import_id uuid NOT NULL,
    tenant_id text,
    account_external_ref text,
    checksum_sha256 text,
    deleted_by_user_id text,
    deleted_reason text,
    deleted_utc timestamptz,
    error_message text,
    ledger_status text,
    meta_json jsonb,
    period_from_utc timestamptz,
    period_to_utc timestamptz,
    source_id text,
    source_name text,
    source_type text,
    status text,
    storage_bucket text,
    storage_path text,
    total_credit numeric,
    total_debit numeric,
    total_lines integer,
    transfer_similarity_key text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (import_id)
);
CREATE TABLE IF NOT EXISTS fin_conciliation_import_lines (
    line_id uuid NOT NULL,
    tenant_id text,
    amount numeric,
    amount_date date,
    category text,
    classification_version text,
    confidence numeric,
    counterparty_name text,
    description text,
    duplicate_candidate_count integer,
    fallback_movement_key text,
    file_hash_sha256 text,
    financial_account_external_ref text,
    financial_movement_entry_id uuid,
    financial_transaction_id uuid,
    import_id uuid,
    line_no integer,
    mov_date date,
    mov_type text,
    movement_key text,
    nature text,
    normalized_type text,
    operation_kind text,
    origin text,
    original_classification_source text,
    original_classification_version text,
    original_confidence numeric,
    posted_movement_key text,
    raw_hash text,
    reprocess_completed_utc timestamptz,
    reprocess_last_error_message text,
    reprocess_last_error_utc timestamptz,
    reprocess_phase text,
    reprocess_requested_by_user_id text,
    reprocess_requested_utc timestamptz,
    reprocess_retry_count integer,
    reprocess_started_utc timestamptz,
    reprocess_status text,
    review_status text,
    source text,
    status text,
    strong_movement_key text,
    tags_json jsonb,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (line_id)
);
CREATE TABLE IF NOT EXISTS fin_movement_entries (
    fin_movement_entry_id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    financial_account_id uuid,
    source_module text,
    source_row_id text,
    source_table text,
    PRIMARY KEY (fin_movement_entry_id)
);
CREATE TABLE IF NOT EXISTS bank_movement_counterparty_alias_rules (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    canonical_counterparty text,
    confidence numeric,
    display_counterparty text,
    is_active boolean DEFAULT true,
    is_global boolean DEFAULT false,
    match_type text,
    normalized_pattern text,
    operation_type text,
    pattern text,
    priority integer DEFAULT 100,
    suggested_category text,
    suggested_tags text[],
    supplier_nif text,
    supplier_nif_normalized text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS bank_movement_counterparty_alias_proposal (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    canonical_counterparty text,
    confidence numeric,
    display_counterparty text,
    is_global boolean DEFAULT false,
    normalized_pattern text,
    operation_type text,
    pattern text,
    resolved_alias_rule_id uuid,
    review_notes text,
    review_status text,
    reviewed_by_user_id text,
    reviewed_utc timestamptz,
    source_import_id uuid,
    source_line_no integer,
    suggested_category text,
    suggested_tags text[],
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_bank_movement_counterparty_alias_proposal_fingerprint ON bank_movement_counterparty_alias_proposal (tenant_id, normalized_pattern, canonical_counterparty);
CREATE TABLE IF NOT EXISTS bank_movement_invoice_matches (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    amount_difference numeric,
    created_by_user_id text,
    document_line_id uuid,
    invoice_file_id uuid,
    match_origin text,
    status text,
    updated_by_user_id text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS bank_movement_invoice_allocations (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    allocated_amount numeric,
    allocation_origin text,
    created_by_user_id text,
    document_line_id uuid,
    invoice_file_id uuid,
    match_method text,
    movement_key text,
    movement_kind text,
    source_json jsonb,
    statement_line_id uuid,
    status text,
    updated_by_user_id text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_bank_movement_invoice_allocations_tenant_id_movement_key ON bank_movement_invoice_allocations (tenant_id, movement_key);
CREATE INDEX IF NOT EXISTS ix_bank_movement_invoice_allocations_tenant_id_invoice_file_id ON bank_movement_invoice_allocations (tenant_id, invoice_file_id);
CREATE TABLE IF NOT EXISTS reconciliation_enrichment_events (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    action text,
    after_value_json jsonb,
    before_value_json jsonb,
    created_by_user_id text,
    decision_reason text,
    dedup_key text,
    field_name text,
    invoice_file_id uuid,
    movement_line_id uuid,
    source_confidence numeric,
    source_entity_id uuid,
    source_entity_type text,
    source_origin text,
    target_entity_id uuid,
    target_entity_type text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_reconciliation_enrichment_events_tenant_id_dedup_key ON reconciliation_enrichment_events (tenant_id, dedup_key);
CREATE TABLE IF NOT EXISTS financial_accounts (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    account_type text,
    currency text,
    external_ref text,
    is_active boolean DEFAULT true,
    is_system boolean DEFAULT false,
    name text,
    provisioning_source text,
    review_status text,
    created_utc timestamptz DEFAULT now(),
    updated_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_financial_accounts_tenant_id_external_ref ON financial_accounts (tenant_id, external_ref);
CREATE TABLE IF NOT EXISTS financial_transactions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    classification_category text,
    classification_confidence numeric,
    classification_reasons_json text,
    classification_source text,
    classification_version text,
    currency text,
    description text,
    direction text,
    nature text,
    occurred_at_utc timestamptz,
    source_id text,
    source_type text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_financial_transactions_tenant_id_source_type_source_id ON financial_transactions (tenant_id, source_type, source_id);
CREATE TABLE IF NOT EXISTS financial_entries (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    amount numeric,
    currency text,
    description text,
    entry_kind text,
    entry_nature text,
    financial_account_id uuid,
    financial_transaction_id uuid,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE INDEX IF NOT EXISTS ix_financial_entries_tenant_id_financial_transaction_id ON financial_entries (tenant_id, financial_transaction_id);
CREATE TABLE IF NOT EXISTS financial_transaction_movement_keys (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    bank_account_fingerprint text,
    confidence text,
    financial_transaction_id uuid,
    key_type text,
    key_value text,
    source_id text,
    source_type text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_financial_transaction_movement_keys_business
    ON financial_transaction_movement_keys (tenant_id, COALESCE(bank_account_fingerprint, '__unknown_account__'), key_type, key_value);

-- ---------------------------------------------------------------------------
-- e-Fatura
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS efatura_imports (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    accepted_row_count integer,
    content_sha256 text,
    imported_by_user_id text,
    original_file_name text,
    rejected_row_count integer,
    row_count integer,
    source_file_relative_path text,
    status text DEFAULT 'completed',
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_efatura_imports_tenant_content_hash
    ON efatura_imports (tenant_id, content_sha256);
CREATE TABLE IF NOT EXISTS efatura_import_rows (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    at_status text,
    atcud text,
    buyer_communication boolean,
    document_number_normalized text,
    document_number_raw text,
    document_type_at text,
    error_code text,
    error_message_safe text,
    fingerprint text,
    import_id uuid,
    issue_date date,
    issuer_communication boolean,
    issuer_identifier_raw text,
    issuer_name text,
    issuer_nif text,
    parse_status text,
    raw_row_json jsonb,
    row_number integer,
    sector text,
    taxable_base_amount numeric,
    total_amount numeric,
    vat_amount numeric,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_efatura_import_rows_tenant_id_fingerprint ON efatura_import_rows (tenant_id, fingerprint);
CREATE TABLE IF NOT EXISTS efatura_import_row_occurrences (
    import_id uuid NOT NULL,
    row_number integer NOT NULL,
    tenant_id text,
    efatura_import_row_id uuid,
    PRIMARY KEY (import_id, row_number)
);
CREATE TABLE IF NOT EXISTS efatura_import_delegated_provenance (
    efatura_import_id uuid NOT NULL,
    accounting_relationship_id text,
    actor_user_id text,
    document_file_id uuid,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (efatura_import_id)
);
CREATE TABLE IF NOT EXISTS efatura_document_matches (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    created_by_user_id text,
    document_file_id uuid,
    efatura_import_row_id uuid,
    match_origin text,
    match_reasons jsonb,
    removed_by_user_id text,
    removed_utc timestamptz,
    status text DEFAULT 'active',
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_efatura_document_matches_active_row ON efatura_document_matches (tenant_id, efatura_import_row_id) WHERE status = 'active';
CREATE UNIQUE INDEX IF NOT EXISTS ux_efatura_document_matches_active_document ON efatura_document_matches (tenant_id, document_file_id) WHERE status = 'active';
CREATE TABLE IF NOT EXISTS efatura_document_field_overrides (
    tenant_id text,
    action text,
    after_value_json jsonb,
    before_value_json jsonb,
    created_by_user_id text,
    decision_reason text,
    dedup_key text,
    document_file_id uuid,
    efatura_match_id uuid,
    field_name text,
    source_entity_id uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_efatura_document_field_overrides_tenant_id_dedup_key ON efatura_document_field_overrides (tenant_id, dedup_key);
CREATE TABLE IF NOT EXISTS efatura_supplier_exemptions (
    id uuid DEFAULT gen_random_uuid() NOT NULL,
    tenant_id text,
    created_by_user_id text,
    kind text,
    reason text,
    revoked_by_user_id text,
    revoked_utc timestamptz,
    status text DEFAULT 'active',
    supplier_name_snapshot text,
    supplier_nif text,
    supplier_nif_normalized text,
    created_utc timestamptz DEFAULT now(),
    PRIMARY KEY (id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_efatura_supplier_exemptions_active ON efatura_supplier_exemptions (tenant_id, supplier_nif_normalized) WHERE status = 'active';
-- The e-Fatura message store (efatura_header, efatura_header_recibo) is filled outside this
-- library; the document queries only read it.
CREATE TABLE IF NOT EXISTS efatura_header (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id text NOT NULL,
    "MsgType" text,
    "MsgTs" timestamptz,
    "SupplierTaxId" text,
    "SupplierName" text,
    "DocumentKey" text
);
CREATE TABLE IF NOT EXISTS efatura_header_recibo (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id text NOT NULL,
    tipo_registo text,
    msg_ts timestamptz,
    "NIFEmitente" text,
    "NomeEmitente" text,
    "NIFAdquirente" text,
    "NumeroDocumento" text
);

-- ---------------------------------------------------------------------------
-- Accounting knowledge catalogue (read-only here; curated outside this library)
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS accounting_knowledge_rules (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    code text NOT NULL,
    version integer NOT NULL DEFAULT 1,
    domain text NOT NULL,
    topic text NOT NULL,
    jurisdiction text NOT NULL,
    region text,
    entity_regime text,
    title text NOT NULL,
    rule_summary text NOT NULL,
    exclusivity_group text,
    source_authority text NOT NULL,
    source_document text NOT NULL,
    source_reference text NOT NULL,
    source_url text,
    valid_from timestamp NOT NULL,
    valid_to timestamp,
    tax_year integer,
    last_verified_at timestamp NOT NULL DEFAULT '1970-01-01',
    is_active boolean NOT NULL DEFAULT true,
    risk_level text NOT NULL,
    requires_professional_judgment boolean NOT NULL DEFAULT false,
    keywords text[] NOT NULL DEFAULT '{}',
    curation_note text,
    UNIQUE (code, version)
);
CREATE TABLE IF NOT EXISTS accounting_knowledge_rule_requirements (
    rule_id uuid NOT NULL,
    attribute_key text NOT NULL,
    allowed_values text[] NOT NULL DEFAULT '{}',
    PRIMARY KEY (rule_id, attribute_key)
);
-- ---------------------------------------------------------------------------
-- Webhook delivery (schema delivery)
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS delivery.subscription (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    event_name text NOT NULL,
    endpoint_url text NOT NULL,
    auth_type text,
    auth_value text,
    is_active boolean NOT NULL DEFAULT true,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS delivery.message (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    event_name text NOT NULL,
    entity_type text,
    entity_id uuid,
    payload jsonb,
    status text NOT NULL,
    attempt_count integer NOT NULL DEFAULT 0,
    next_retry_at timestamptz,
    idempotency_key text NOT NULL UNIQUE,
    delivered_at timestamptz,
    first_success_at timestamptz,
    replay_used boolean NOT NULL DEFAULT false,
    replay_used_at timestamptz,
    replay_requested_by_user_id text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS delivery.attempt (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    message_id uuid NOT NULL,
    attempt_number integer NOT NULL,
    request_payload jsonb,
    response_status_code integer,
    response_body text,
    error_message text,
    duration_ms integer,
    is_manual_replay boolean NOT NULL DEFAULT false,
    replay_requested_by_user_id text,
    replay_requested_at timestamptz,
    endpoint_url text,
    created_at timestamptz NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS delivery.dead_letter (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    message_id uuid NOT NULL UNIQUE,
    reason text,
    last_error text,
    created_at timestamptz NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS delivery.execution_log (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    worker_instance text,
    message text,
    level text,
    created_at timestamptz NOT NULL DEFAULT now()
);

-- ---------------------------------------------------------------------------
-- Usage metering (schema metrics)
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS metrics.gemini_usage (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    tenant_id text,
    document_id uuid,
    operation text,
    attempt_number integer,
    provider text,
    model text,
    input_tokens integer,
    output_tokens integer,
    thinking_tokens integer,
    total_tokens integer,
    duration_ms integer,
    success boolean NOT NULL,
    error_code text,
    usage_source text,
    occurred_utc timestamptz NOT NULL,
    created_utc timestamptz NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS metrics.user_sessions (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    user_id text NOT NULL,
    channel text NOT NULL,
    started_utc timestamptz NOT NULL,
    last_seen_utc timestamptz NOT NULL,
    login_utc timestamptz,
    page_view_count integer NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_user_sessions_user_channel_seen ON metrics.user_sessions (user_id, channel, last_seen_utc DESC);
CREATE TABLE IF NOT EXISTS metrics.user_page_views (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    session_id uuid NOT NULL,
    user_id text NOT NULL,
    area text,
    occurred_utc timestamptz NOT NULL
);
CREATE TABLE IF NOT EXISTS metrics.user_usage_monthly (
    user_id text NOT NULL,
    channel text NOT NULL,
    month date NOT NULL,
    sessions integer NOT NULL DEFAULT 0,
    logins integer NOT NULL DEFAULT 0,
    total_seconds bigint NOT NULL DEFAULT 0,
    page_views integer NOT NULL DEFAULT 0,
    PRIMARY KEY (user_id, channel, month)
);
