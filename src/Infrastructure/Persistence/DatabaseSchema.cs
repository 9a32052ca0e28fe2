namespace PririVel.Infrastructure.Persistence;

using Npgsql;

/// <summary>
/// Applies the schema shipped with the library (Schema/schema.sql, an embedded resource). Every
/// statement in it is idempotent, so the start can apply it on every run.
/// </summary>
public static class DatabaseSchema
{
    private const string ResourceName = "PririVel.Infrastructure.Persistence.Schema.schema.sql";

    /// <summary>The schema script as shipped.</summary>
    public static string Script()
    {
        using var stream = typeof(DatabaseSchema).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {ResourceName} is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Runs the schema script in one transaction. An advisory lock serializes concurrent starts on
    /// the same database, so two processes never race on the same CREATE.
    /// </summary>
    public static async Task ApplyAsync(NpgsqlDataSource dataSource, CancellationToken ct = default)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        await using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtextextended('pririvel:schema', 0));", connection, transaction))
        {
            await lockCommand.ExecuteNonQueryAsync(ct);
        }

        await using (var command = new NpgsqlCommand(Script(), connection, transaction))
        {
            await command.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
    }
}
