/*
 * Checks that the shipped schema can be applied again: after a table is dropped, starting the host
 * against the test database recreates it, and applying the schema directly once more must also
 * succeed.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using PririVel.Host;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>The shipped schema applies again over itself, and the start applies it before it runs.</summary>
public sealed class SchemaTests(DatabaseFixture db) : PersistenceTest(db)
{
    [Fact]
    public async Task StartAppliesTheSchemaAgainWithoutError()
    {
        // The dropped table comes back only if startup applied the schema, which is what the later
        // to_regclass check shows.
        await Exec("drop table accounting_free_monthly_grants");
        using var host = PririVelHost.Build([], builder =>
            builder.Configuration.AddInMemoryCollection([new("ConnectionStrings:Default", DatabaseFixture.ConnectionString)]));

        await host.StartAsync();
        await host.StopAsync();

        Assert.True(await Scalar<bool>("select to_regclass('accounting_free_monthly_grants') is not null"));
        await DatabaseSchema.ApplyAsync(Db.DataSource);
    }
}
