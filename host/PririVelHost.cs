using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using PririVel.DependencyInjection;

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
        builder.Services.AddHostedService<DatabaseConnectionCheck>();

        // AddFiscalRecords: brought in by issue 9 (src/DependencyInjection is still out of the build).
        builder.Services.AddAssistantAi(builder.Configuration);
        // AddFiscalJobProcessors(): brought in by issue 9.

        return builder.Build();
    }
}

/// <summary>Opens one connection at start, so that a wrong connection string stops the program.</summary>
internal sealed class DatabaseConnectionCheck(NpgsqlDataSource dataSource) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await using var connection = await dataSource.OpenConnectionAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
