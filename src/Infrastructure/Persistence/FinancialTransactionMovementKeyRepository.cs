/*
 * Stores and looks up deduplication keys for financial transaction movements with Dapper, running
 * every statement on the connection and transaction held by the injected unit of work. InsertAsync
 * writes a whole batch in one multi-row INSERT and returns the stored rows. GetByKeysAsync returns
 * one tenant's stored keys that match any requested fingerprint, type and value triple. Both
 * methods normalize input the same way, so lookups compare against what was inserted, and both
 * read results into a private row class that Map turns into domain objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Financial;

namespace PririVel.Infrastructure.Persistence;

public sealed class FinancialTransactionMovementKeyRepository :
    IFinancialTransactionMovementKeyRepository
{
    /// <summary>
    /// Connection and Transaction are read from this at each call, so both methods take part in
    /// whatever transaction the unit of work currently holds.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public FinancialTransactionMovementKeyRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<IReadOnlyList<FinancialTransactionMovementKey>> InsertAsync(
        IReadOnlyList<FinancialTransactionMovementKey> keys,
        CancellationToken ct)
    {
        // An empty batch returns at once without touching the database, since an INSERT with no
        // VALUES rows would not be valid SQL.
        if (keys.Count == 0)
            return Array.Empty<FinancialTransactionMovementKey>();

        var values = new List<string>(keys.Count);
        var parameters = new DynamicParameters();

        for (var i = 0; i < keys.Count; i++)
        {
            var key = keys[i];

            // Each key gets its own numbered parameter set, e.g. the key at i = 2 uses @Id2
            // through @SourceId2, so one statement carries the whole batch; COALESCE lets the
            // database generate the id when key.Id is null.
            values.Add($@"(
    COALESCE(@Id{i}, gen_random_uuid()),
    @TenantId{i},
    @FinancialTransactionId{i},
    @BankAccountFingerprint{i},
    @KeyType{i},
    @KeyValue{i},
    @Confidence{i},
    @SourceType{i},
    @SourceId{i}
)");

            parameters.Add($"Id{i}", key.Id);
            parameters.Add($"TenantId{i}", key.TenantId);
            parameters.Add($"FinancialTransactionId{i}", key.FinancialTransactionId);
            // Blank or whitespace-only fingerprints are stored as NULL and others are trimmed;
            // GetByKeysAsync applies the same rule so both sides compare equal.
            parameters.Add($"BankAccountFingerprint{i}", string.IsNullOrWhiteSpace(key.BankAccountFingerprint) ? null : key.BankAccountFingerprint.Trim());
            parameters.Add($"KeyType{i}", key.KeyType.Trim());
            parameters.Add($"KeyValue{i}", key.KeyValue.Trim());
            // Confidence is stored as the lower-case enum name; Map parses it back ignoring case.
            parameters.Add($"Confidence{i}", key.Confidence.ToString().ToLowerInvariant());
            parameters.Add($"SourceType{i}", key.SourceType.Trim());
            parameters.Add($"SourceId{i}", key.SourceId.Trim());
        }

        // The RETURNING aliases match the row class's property names, including confidence as
        // ConfidenceRaw, so Dapper can fill it; created_utc is not supplied by this insert and is
        // read back as the database assigned it.
        var sql = $@"INSERT INTO financial_transaction_movement_keys
(
    id,
    tenant_id,
    financial_transaction_id,
    bank_account_fingerprint,
    key_type,
    key_value,
    confidence,
    source_type,
    source_id
)
VALUES
{string.Join(",\n", values)}
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    financial_transaction_id AS FinancialTransactionId,
    bank_account_fingerprint AS BankAccountFingerprint,
    key_type AS KeyType,
    key_value AS KeyValue,
    confidence AS ConfidenceRaw,
    source_type AS SourceType,
    source_id AS SourceId,
    created_utc AS CreatedUtc;";

        var command = new CommandDefinition(
            sql,
            parameters,
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<FinancialTransactionMovementKeyRow>(command);

        return rows.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<FinancialTransactionMovementKey>> GetByKeysAsync(
        string tenantId,
        IReadOnlyList<FinancialTransactionMovementKey> keys,
        CancellationToken ct)
    {
        if (keys.Count == 0)
            return Array.Empty<FinancialTransactionMovementKey>();

        var values = new List<string>(keys.Count);
        var parameters = new DynamicParameters();

        // The tenant is trimmed once and applied to every key in the WHERE clause; the TenantId on
        // the individual keys is not used here.
        parameters.Add("TenantId", tenantId.Trim());

        for (var i = 0; i < keys.Count; i++)
        {
            var key = keys[i];

            values.Add($@"(
    @BankAccountFingerprint{i},
    @KeyType{i},
    @KeyValue{i}
)");

            parameters.Add($"BankAccountFingerprint{i}", string.IsNullOrWhiteSpace(key.BankAccountFingerprint) ? null : key.BankAccountFingerprint.Trim());
            parameters.Add($"KeyType{i}", key.KeyType.Trim());
            parameters.Add($"KeyValue{i}", key.KeyValue.Trim());
        }

        // requested_keys is an inline table of the requested triples. Because NULL never equals
        // NULL in SQL, both fingerprints are replaced by the same literal so keys without an
        // account still match. A triple requested twice returns each matching row twice.
        var sql = $@"WITH requested_keys(bank_account_fingerprint, key_type, key_value) AS (
    VALUES
    {string.Join(",\n", values)}
)
SELECT
    k.id AS Id,
    k.tenant_id AS TenantId,
    k.financial_transaction_id AS FinancialTransactionId,
    k.bank_account_fingerprint AS BankAccountFingerprint,
    k.key_type AS KeyType,
    k.key_value AS KeyValue,
    k.confidence AS ConfidenceRaw,
    k.source_type AS SourceType,
    k.source_id AS SourceId,
    k.created_utc AS CreatedUtc
FROM financial_transaction_movement_keys k
JOIN requested_keys r
  ON COALESCE(k.bank_account_fingerprint, '__unknown_account__') = COALESCE(r.bank_account_fingerprint, '__unknown_account__')
 AND k.key_type = r.key_type
 AND k.key_value = r.key_value
WHERE k.tenant_id = @TenantId;";

        var command = new CommandDefinition(
            sql,
            parameters,
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<FinancialTransactionMovementKeyRow>(command);

        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// A confidence value that does not parse as an enum member becomes None rather than throwing.
    /// </summary>
    private static FinancialTransactionMovementKey Map(FinancialTransactionMovementKeyRow row)
    {
        return new FinancialTransactionMovementKey
        {
            Id = row.Id,
            TenantId = row.TenantId,
            FinancialTransactionId = row.FinancialTransactionId,
            BankAccountFingerprint = row.BankAccountFingerprint,
            KeyType = row.KeyType,
            KeyValue = row.KeyValue,
            Confidence = Enum.TryParse<FinancialMovementDeduplicationConfidence>(row.ConfidenceRaw, ignoreCase: true, out var confidence)
                ? confidence
                : FinancialMovementDeduplicationConfidence.None,
            SourceType = row.SourceType,
            SourceId = row.SourceId,
            CreatedUtc = row.CreatedUtc
        };
    }

    /// <summary>
    /// Property names mirror the column aliases in both queries, which is how Dapper maps the
    /// result columns onto it.
    /// </summary>
    private sealed class FinancialTransactionMovementKeyRow
    {
        public Guid? Id { get; set; }
        public string TenantId { get; set; } = string.Empty;
        public Guid? FinancialTransactionId { get; set; }
        public string? BankAccountFingerprint { get; set; }
        public string KeyType { get; set; } = string.Empty;
        public string KeyValue { get; set; } = string.Empty;
        public string ConfidenceRaw { get; set; } = FinancialMovementDeduplicationConfidence.None.ToString();
        public string SourceType { get; set; } = string.Empty;
        public string SourceId { get; set; } = string.Empty;
        public DateTimeOffset? CreatedUtc { get; set; }
    }
}
