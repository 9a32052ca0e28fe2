/*
 * Checks that every registration made by AddFiscalRecords resolves inside a scope of the test
 * host.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.DependencyInjection;
using PririVel.Tests.Database;

namespace PririVel.Tests.App;

[Collection(DatabaseCollection.Name)]
public sealed class CompositionTests(AppFixture app)
{
    [Fact]
    public async Task EveryServiceThatAddFiscalRecordsRegistersResolvesFromTheStart()
    {
        // GetService cannot resolve open generic definitions without type arguments, so they are
        // dropped. Distinct keeps a type that is registered more than once from being checked
        // twice.
        var registered = new ServiceCollection().AddFiscalRecords()
            .Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToList();
        await using var scope = app.Scope();

        var unresolved = registered.Where(t => scope.ServiceProvider.GetService(t) is null).Select(t => t.Name).ToList();

        // The count floor stops the test from passing with nothing to check if the registration
        // list came back small.
        Assert.True(registered.Count > 200);
        Assert.Empty(unresolved);
    }
}
