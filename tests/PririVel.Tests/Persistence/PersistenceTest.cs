using Dapper;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>Shared plumbing of the repository tests: a unit of work per test and plain SQL for
/// seeding rows whose own repositories are not in the build yet.</summary>
[Collection(DatabaseCollection.Name)]
public abstract class PersistenceTest : IAsyncLifetime
{
    protected PersistenceTest(DatabaseFixture db)
    {
        Db = db;
        Uow = new NpgsqlUnitOfWork(db.DataSource);
    }

    protected DatabaseFixture Db { get; }

    protected NpgsqlUnitOfWork Uow { get; }

    protected static CancellationToken Ct => CancellationToken.None;

    protected static string NewId(string prefix) => DatabaseFixture.NewId(prefix);

    protected Task<int> Exec(string sql, object? args = null) => Uow.Connection.ExecuteAsync(sql, args);

    protected Task<T?> Scalar<T>(string sql, object? args = null) => Uow.Connection.ExecuteScalarAsync<T>(sql, args);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await Uow.DisposeAsync();
}
