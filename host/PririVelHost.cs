using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using PririVel.Infrastructure.Persistence;

namespace PririVel.Host;

/// <summary>The start: one composition of the library, shared by Main and the tests.</summary>
public static class PririVelHost
{
    public static IHost Build(string[] args, Action<IHostApplicationBuilder>? configure = null)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        configure?.Invoke(builder);

        var connectionString = builder.Configuration.GetConnectionString("Default")
            ?? throw new InvalidOperationException("ConnectionStrings:Default is not set.");
        builder.Services.AddSingleton(_ => NpgsqlDataSource.Create(connectionString));
        // Registered first: hosted services start in order, so the schema is in place before any
        // other part of the program touches the database.
        builder.Services.AddHostedService<DatabaseSchemaApplication>();

        // AddFiscalRecords: brought in by issue 9 (src/DependencyInjection is still out of the build).
        // AddAssistantAi(configuration): brought in by issue 4 (assistant area).
        // AddFiscalJobProcessors(): brought in by issue 9.

        return builder.Build();
    }
}

/// <summary>Applies the library's schema at start; a wrong connection string stops the program.</summary>
internal sealed class DatabaseSchemaApplication(NpgsqlDataSource dataSource) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => DatabaseSchema.ApplyAsync(dataSource, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
