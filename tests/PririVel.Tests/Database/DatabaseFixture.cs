using Npgsql;
using PririVel.Infrastructure.Persistence;

namespace PririVel.Tests.Database;

/// <summary>
/// The test database, shared by every test that needs PostgreSQL. Once per test run it drops the
/// schemas of pririvel_test (public, metrics, delivery), applies the library's schema through
/// DatabaseSchema.ApplyAsync and hands out <see cref="DataSource"/>.
/// Use: put <c>[Collection(DatabaseCollection.Name)]</c> on the test class and take a
/// <c>DatabaseFixture</c> in its constructor; build units of work with
/// <c>new NpgsqlUnitOfWork(fixture.DataSource)</c>. Tests in the collection run one after another and
/// share the data, so give each test its own tenant and user ids (for example <see cref="NewId"/>).
/// </summary>
public sealed class DatabaseFixture : IAsyncLifetime
{
    /// <summary>pririvel_test, or the database PRIRIVEL_TEST_DATABASE names (for runs side by side).</summary>
    public static readonly string ConnectionString =
        $"Host=127.0.0.1;Port=5432;Database={Environment.GetEnvironmentVariable("PRIRIVEL_TEST_DATABASE") ?? "pririvel_test"};Username=pririvel;Password=pririvel";

    private static readonly Lazy<Task> Reset = new(ResetAsync);

    public NpgsqlDataSource DataSource { get; private set; } = null!;

    /// <summary>A fresh text id with a readable prefix, e.g. NewId("tenant").</summary>
    public static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    public async Task InitializeAsync()
    {
        await ResetOnceAsync();
        DataSource = NpgsqlDataSource.Create(ConnectionString);
    }

    /// <summary>Drops and re-applies the schema once per test run, whichever fixture asks first.</summary>
    public static Task ResetOnceAsync() => Reset.Value;

    private static async Task ResetAsync()
    {
        // The reset and the schema go through their own data source, so the ones handed out load
        // the types of the fresh schema.
        await using var setup = NpgsqlDataSource.Create(ConnectionString);
        await using (var command = setup.CreateCommand(
            "DROP SCHEMA IF EXISTS public CASCADE; DROP SCHEMA IF EXISTS metrics CASCADE; " +
            "DROP SCHEMA IF EXISTS delivery CASCADE; CREATE SCHEMA public;"))
        {
            await command.ExecuteNonQueryAsync();
        }

        await DatabaseSchema.ApplyAsync(setup);
    }

    public async Task DisposeAsync() => await DataSource.DisposeAsync();
}

[CollectionDefinition(Name)]
public sealed class DatabaseCollection : ICollectionFixture<DatabaseFixture>, ICollectionFixture<App.AppFixture>
{
    public const string Name = "Database";
}
