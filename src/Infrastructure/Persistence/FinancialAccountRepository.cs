/*
 * Reads and writes financial account rows in a PostgreSQL table through Dapper, and each statement
 * filters or writes by tenant id. Every method runs its SQL on the connection and transaction held
 * by the injected unit of work, so calls made under one unit of work see each other's uncommitted
 * writes. All statements select or return the same column list, aliased into the private
 * FinancialAccountRow, which MapRow turns into the domain object. UpsertAsync looks the account up
 * by external reference before writing so it can reuse an existing id, and the two Ensure methods
 * create or revive fixed system accounts keyed on tenant and external reference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Financial;
using PririVel.Domain.Financial;

namespace PririVel.Infrastructure.Persistence;

public sealed class FinancialAccountRepository : IFinancialAccountRepository
{
    /// <summary>
    /// Supplies both the connection and the current transaction; every command below passes
    /// _uow.Transaction, so this repository never opens, commits or rolls back anything itself.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public FinancialAccountRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<FinancialAccount?> GetByIdAsync(
        string tenantId,
        Guid accountId,
        CancellationToken ct)
    {
        const string sql = @"SELECT
    id AS Id,
    tenant_id AS TenantId,
    name AS Name,
    account_type AS TypeRaw,
    currency AS Currency,
    external_ref AS ExternalRef,
    is_active AS IsActive,
    is_system AS IsSystem,
    review_status AS ReviewStatusRaw,
    provisioning_source AS ProvisioningSourceRaw,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM financial_accounts
WHERE tenant_id = @TenantId
  AND id = @AccountId
LIMIT 1;";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                AccountId = accountId,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        // LIMIT 1 keeps the result to at most one row, so the single-or-default call yields either
        // that row or null for an unknown id or a row owned by another tenant.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<FinancialAccountRow>(cmd);

        return row is null ? null : MapRow(row);
    }

    public async Task<FinancialAccount?> GetByExternalRefAsync(
        string tenantId,
        string externalRef,
        CancellationToken ct)
    {
        // Trim throws on a null tenant id; the trimmed value is what UpsertAsync also writes, so
        // lookups and writes agree.
        var normalizedTenantId = tenantId.Trim();
        var normalizedExternalRef = FinancialAccountExternalRefBuilder.NormalizeExternalRef(externalRef);

        // A blank normalized reference cannot identify an account, so the method answers null
        // without touching the database.
        if (string.IsNullOrWhiteSpace(normalizedExternalRef))
        {
            return null;
        }

        // Null when the reference has no usable kind:reference split, which switches off the LIKE
        // branch in the SQL through its IS NOT NULL test.
        var legacyPattern = BuildLegacyPattern(normalizedExternalRef);

        // Both comparisons lower-case each side, so matching ignores case; the ORDER BY puts an
        // exact match ahead of any pattern match and then takes the oldest row, so with "bank:123"
        // stored exactly and "bank:x:123" also present, the exact row wins.
        const string sql = @"SELECT
    id AS Id,
    tenant_id AS TenantId,
    name AS Name,
    account_type AS TypeRaw,
    currency AS Currency,
    external_ref AS ExternalRef,
    is_active AS IsActive,
    is_system AS IsSystem,
    review_status AS ReviewStatusRaw,
    provisioning_source AS ProvisioningSourceRaw,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM financial_accounts
WHERE tenant_id = @TenantId
  AND (
        lower(external_ref) = lower(@ExternalRef)
     OR (@LegacyPattern IS NOT NULL AND lower(external_ref) LIKE lower(@LegacyPattern))
  )
ORDER BY
    CASE WHEN lower(external_ref) = lower(@ExternalRef) THEN 0 ELSE 1 END,
    created_utc ASC
LIMIT 1;";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = normalizedTenantId,
                ExternalRef = normalizedExternalRef,
                LegacyPattern = legacyPattern,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<FinancialAccountRow>(cmd);

        return row is null ? null : MapRow(row);
    }

    public async Task<IReadOnlyList<FinancialAccount>> ListActiveAsync(
        string tenantId,
        CancellationToken ct)
    {
        // The 'reviewed' literal matches the text that UpsertAsync stores for the reviewed enum
        // member, so only accounts written with that status and still active are listed, sorted by
        // name.
        const string sql = @"SELECT
    id AS Id,
    tenant_id AS TenantId,
    name AS Name,
    account_type AS TypeRaw,
    currency AS Currency,
    external_ref AS ExternalRef,
    is_active AS IsActive,
    is_system AS IsSystem,
    review_status AS ReviewStatusRaw,
    provisioning_source AS ProvisioningSourceRaw,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM financial_accounts
WHERE tenant_id = @TenantId
  AND is_active = true
  AND review_status = 'reviewed'
ORDER BY name;";

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<FinancialAccountRow>(cmd);

        return rows.Select(MapRow).ToList();
    }

    public async Task<IReadOnlyList<FinancialAccount>> ListForUserAsync(
        string tenantId,
        bool includeInactive,
        CancellationToken ct)
    {
        // Unlike ListByTenantAsync, system accounts such as the unmapped and nature accounts are
        // excluded; with includeInactive false only active rows remain, and when true active rows
        // still sort before inactive ones.
        const string sql = @"SELECT
    id AS Id,
    tenant_id AS TenantId,
    name AS Name,
    account_type AS TypeRaw,
    currency AS Currency,
    external_ref AS ExternalRef,
    is_active AS IsActive,
    is_system AS IsSystem,
    review_status AS ReviewStatusRaw,
    provisioning_source AS ProvisioningSourceRaw,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM financial_accounts
WHERE tenant_id = @TenantId
  AND is_system = false
  AND (@IncludeInactive = true OR is_active = true)
ORDER BY is_active DESC, name ASC, created_utc ASC;";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                IncludeInactive = includeInactive,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<FinancialAccountRow>(cmd);

        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Same filter and order as ListForUserAsync but keeps system accounts.
    /// </summary>
    public async Task<IReadOnlyList<FinancialAccount>> ListByTenantAsync(
        string tenantId,
        bool includeInactive,
        CancellationToken ct)
    {
        const string sql = @"SELECT
    id AS Id,
    tenant_id AS TenantId,
    name AS Name,
    account_type AS TypeRaw,
    currency AS Currency,
    external_ref AS ExternalRef,
    is_active AS IsActive,
    is_system AS IsSystem,
    review_status AS ReviewStatusRaw,
    provisioning_source AS ProvisioningSourceRaw,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM financial_accounts
WHERE tenant_id = @TenantId
  AND (@IncludeInactive = true OR is_active = true)
ORDER BY is_active DESC, name ASC, created_utc ASC;";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                IncludeInactive = includeInactive,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<FinancialAccountRow>(cmd);

        return rows.Select(MapRow).ToList();
    }

    public async Task<FinancialAccount> UpsertAsync(
        FinancialAccount account,
        CancellationToken ct)
    {
        // Tenant and name are the only fields rejected when blank; currency and external reference
        // get defaults or normalization below instead.
        if (string.IsNullOrWhiteSpace(account.TenantId))
        {
            throw new InvalidOperationException("Financial account tenant_id is required.");
        }

        if (string.IsNullOrWhiteSpace(account.Name))
        {
            throw new InvalidOperationException("Financial account name is required.");
        }

        var tenantId = account.TenantId.Trim();
        // A blank currency becomes "EUR" and any other value is trimmed and upper-cased, so " usd
        // " is stored as "USD".
        var currency = string.IsNullOrWhiteSpace(account.Currency)
            ? "EUR"
            : account.Currency.Trim().ToUpperInvariant();

        var externalRef = FinancialAccountExternalRefBuilder.NormalizeExternalRef(account.ExternalRef);
        var name = account.Name.Trim();

        // Preserve existing ID when the external ref already points to an account.
        if (!string.IsNullOrWhiteSpace(externalRef))
        {
            // The lookup reuses the same transaction, so an account inserted earlier in this unit
            // of work is found too; it may match by exact reference or by the legacy pattern.
            var existing = await GetByExternalRefAsync(tenantId, externalRef, ct);
            var existingId = existing?.Id;
            // An empty Guid is ignored so an account with no real id never overwrites the caller's
            // id; when a match is found, the caller's object is changed in place to carry the
            // existing id.
            if (existingId.HasValue && existingId.Value != Guid.Empty)
            {
                account.Id = existingId.Value;
            }
        }

        // Conflicts are detected on id only, so a row found through the external reference is
        // updated rather than duplicated. The update leaves tenant_id untouched and refreshes
        // updated_utc, and RETURNING gives back the stored row in one round trip.
        const string sql = @"INSERT INTO financial_accounts
(
    id,
    tenant_id,
    name,
    account_type,
    currency,
    external_ref,
    is_active,
    is_system,
    review_status,
    provisioning_source
)
VALUES
(
    COALESCE(@Id, gen_random_uuid()),
    @TenantId,
    @Name,
    @AccountType,
    @Currency,
    @ExternalRef,
    @IsActive,
    @IsSystem,
    @ReviewStatus,
    @ProvisioningSource
)
ON CONFLICT (id)
DO UPDATE SET
    name = EXCLUDED.name,
    account_type = EXCLUDED.account_type,
    currency = EXCLUDED.currency,
    external_ref = EXCLUDED.external_ref,
    is_active = EXCLUDED.is_active,
    is_system = EXCLUDED.is_system,
    review_status = EXCLUDED.review_status,
    provisioning_source = EXCLUDED.provisioning_source,
    updated_utc = now()
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    name AS Name,
    account_type AS TypeRaw,
    currency AS Currency,
    external_ref AS ExternalRef,
    is_active AS IsActive,
    is_system AS IsSystem,
    review_status AS ReviewStatusRaw,
    provisioning_source AS ProvisioningSourceRaw,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

        // Enums are written as their member names; MapRow parses them back ignoring case.
        var cmd = new CommandDefinition(
            sql,
            new
            {
                Id = account.Id,
                TenantId = tenantId,
                Name = name,
                AccountType = account.Type.ToString(),
                Currency = currency,
                ExternalRef = externalRef,
                IsActive = account.IsActive,
                IsSystem = account.IsSystem,
                ReviewStatus = account.ReviewStatus.ToString(),
                ProvisioningSource = account.ProvisioningSource.ToString(),
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        // QuerySingleAsync expects exactly one returned row, which an INSERT or its conflict
        // update with RETURNING produces.
        var row = await _uow.Connection.QuerySingleAsync<FinancialAccountRow>(cmd);

        return MapRow(row);
    }

    public async Task<FinancialAccount> EnsureUnmappedAccountAsync(
        string tenantId,
        string currency,
        CancellationToken ct)
    {
        var normalizedCurrency = string.IsNullOrWhiteSpace(currency)
            ? "EUR"
            : currency.Trim().ToUpperInvariant();

        // The tenant_id and external_ref conflict target makes this idempotent: the first call
        // creates the '__unmapped__' account and later calls only overwrite currency and re-force
        // the active, system, reviewed and system-provisioned flags, keeping the original id.
        const string sql = @"INSERT INTO financial_accounts
(
    tenant_id,
    name,
    account_type,
    currency,
    external_ref,
    is_active,
    is_system,
    review_status,
    provisioning_source
)
VALUES
(
    @TenantId,
    'Unmapped account',
    'unmapped',
    @Currency,
    '__unmapped__',
    true,
    true,
    'reviewed',
    'system'
)
ON CONFLICT (tenant_id, external_ref)
DO UPDATE SET
    currency = EXCLUDED.currency,
    is_active = true,
    is_system = true,
    review_status = 'reviewed',
    provisioning_source = 'system',
    updated_utc = now()
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    name AS Name,
    account_type AS TypeRaw,
    currency AS Currency,
    external_ref AS ExternalRef,
    is_active AS IsActive,
    is_system AS IsSystem,
    review_status AS ReviewStatusRaw,
    provisioning_source AS ProvisioningSourceRaw,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                Currency = normalizedCurrency,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var row = await _uow.Connection.QuerySingleAsync<FinancialAccountRow>(cmd);

        return MapRow(row);
    }

    public async Task<FinancialAccount> EnsureSystemNatureAccountAsync(
        string tenantId,
        string nature,
        string currency,
        CancellationToken ct)
    {
        var normalizedCurrency = string.IsNullOrWhiteSpace(currency)
            ? "EUR"
            : currency.Trim().ToUpperInvariant();

        // Trim throws on a null nature; the lower-cased value selects type and name and forms the
        // external reference, so "  Tax " becomes "nature:tax".
        var normalizedNature = nature.Trim().ToLowerInvariant();

        var externalRef = "nature:" + normalizedNature;

        // Any nature not listed falls through to "expense", like most listed ones.
        var accountType = normalizedNature switch
        {
            "sale_accrual" => "income",
            "sale_collection" => "income",
            "operational_expense" => "expense",
            "supplier_payment" => "expense",
            "transfer" => "expense",
            "credit_card_purchase" => "expense",
            "credit_card_payment" => "expense",
            "capital_injection" => "income",
            "tax" => "expense",
            "fee" => "expense",
            "refund" => "income",
            "adjustment" => "expense",
            _ => "expense",
        };

        // Unlisted natures get the fallback name in the last arm.
        var name = normalizedNature switch
        {
            "sale_accrual" => "Accrual de Vendas",
            "sale_collection" => "Recebimento de Vendas",
            "operational_expense" => "Despesas Operacionais",
            "supplier_payment" => "Pagamento a Fornecedores",
            "transfer" => "Transferências",
            "credit_card_purchase" => "Compra com Cartão",
            "credit_card_payment" => "Pagamento de Cartão",
            "capital_injection" => "Injeção de Capital",
            "tax" => "Impostos",
            "fee" => "Taxas e Comissões",
            "refund" => "Reembolsos",
            "adjustment" => "Ajustes",
            _ => "Desconhecido",
        };

        // On conflict only the flags and updated_utc are refreshed; name, account type, currency
        // and provisioning source keep whatever the existing row already holds, so a later call
        // with a different currency does not change it.
        const string sql = @"INSERT INTO financial_accounts
(
    tenant_id,
    name,
    account_type,
    currency,
    external_ref,
    is_active,
    is_system,
    review_status,
    provisioning_source
)
VALUES
(
    @TenantId,
    @Name,
    @AccountType,
    @Currency,
    @ExternalRef,
    true,
    true,
    'reviewed',
    'system'
)
ON CONFLICT (tenant_id, external_ref)
DO UPDATE SET
    is_active = true,
    is_system = true,
    review_status = 'reviewed',
    updated_utc = now()
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    name AS Name,
    account_type AS TypeRaw,
    currency AS Currency,
    external_ref AS ExternalRef,
    is_active AS IsActive,
    is_system AS IsSystem,
    review_status AS ReviewStatusRaw,
    provisioning_source AS ProvisioningSourceRaw,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                Name = name,
                AccountType = accountType,
                Currency = normalizedCurrency,
                ExternalRef = externalRef,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var row = await _uow.Connection.QuerySingleAsync<FinancialAccountRow>(cmd);

        return MapRow(row);
    }

    /// <summary>
    /// Builds a LIKE pattern that matches references with one extra segment between kind and
    /// reference: "bank:123" gives idx 4, kind "bank", reference "123" and returns "bank:%:123",
    /// which matches "bank:x:123".
    /// </summary>
    private static string? BuildLegacyPattern(string normalizedExternalRef)
    {
        var idx = normalizedExternalRef.IndexOf(':');

        // Rejects no colon (idx -1), a leading colon (":abc", idx 0) and a trailing colon
        // ("bank:", idx equal to length minus one); only the first colon splits, so "a:b:c" yields
        // "a:%:b:c".
        if (idx <= 0 || idx >= normalizedExternalRef.Length - 1)
        {
            return null;
        }

        var kind = normalizedExternalRef[..idx];
        var reference = normalizedExternalRef[(idx + 1)..];

        if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        return kind + ":%:" + reference;
    }

    /// <summary>
    /// Stored text that does not parse as a member name falls back to unmapped for type, reviewed
    /// for review status and manual for provisioning source, so reading a row never throws on an
    /// unknown value.
    /// </summary>
    private static FinancialAccount MapRow(FinancialAccountRow row)
    {
        return new FinancialAccount
        {
            Id = row.Id,
            TenantId = row.TenantId,
            Name = row.Name,
            Type = Enum.TryParse<FinancialAccountType>(
                row.TypeRaw,
                ignoreCase: true,
                out var type)
                    ? type
                    : FinancialAccountType.unmapped,
            Currency = row.Currency,
            ExternalRef = row.ExternalRef,
            IsActive = row.IsActive,
            IsSystem = row.IsSystem,
            ReviewStatus = Enum.TryParse<FinancialAccountReviewStatus>(
                row.ReviewStatusRaw,
                ignoreCase: true,
                out var reviewStatus)
                    ? reviewStatus
                    : FinancialAccountReviewStatus.reviewed,
            ProvisioningSource = Enum.TryParse<FinancialAccountProvisioningSource>(
                row.ProvisioningSourceRaw,
                ignoreCase: true,
                out var provisioningSource)
                    ? provisioningSource
                    : FinancialAccountProvisioningSource.manual,
            CreatedUtc = row.CreatedUtc,
            UpdatedUtc = row.UpdatedUtc,
        };
    }

    /// <summary>
    /// Property names equal the SQL column aliases so Dapper can bind them; the initializers supply
    /// values for any property the mapper does not assign.
    /// </summary>
    private sealed class FinancialAccountRow
    {
        public Guid Id { get; set; }

        public string TenantId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string TypeRaw { get; set; } = string.Empty;

        public string Currency { get; set; } = "EUR";

        public string? ExternalRef { get; set; }

        public bool IsActive { get; set; }

        public bool IsSystem { get; set; }

        public string ReviewStatusRaw { get; set; } =
            FinancialAccountReviewStatus.reviewed.ToString();

        public string ProvisioningSourceRaw { get; set; } =
            FinancialAccountProvisioningSource.manual.ToString();

        public DateTimeOffset? CreatedUtc { get; set; }

        public DateTimeOffset? UpdatedUtc { get; set; }
    }
}
