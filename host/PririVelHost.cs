using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Billing;
using PririVel.DependencyInjection;
using PririVel.Options;
using PririVel.Stubs;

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

        // Ports that an outside provider serves, handed in before AddFiscalRecords so that its
        // fail-closed fallbacks stay out: the stand-ins of stubs/ (README, "Stand-ins").
        builder.Services.AddScoped<IInvoiceExtractor, InvoiceExtractorStandIn>();
        builder.Services.AddScoped<IBankStatementExtractor, BankStatementExtractorStandIn>();
        builder.Services.AddScoped<BillingGatewayStandIn>();
        builder.Services.AddScoped<IAccountingSubscriptionGateway>(sp => sp.GetRequiredService<BillingGatewayStandIn>());
        builder.Services.AddScoped<IDirectSubscriptionNonRenewalGateway>(sp => sp.GetRequiredService<BillingGatewayStandIn>());

        builder.Services.Configure<PostmarkOptions>(builder.Configuration.GetSection("Postmark"));
        builder.Services.AddFiscalRecords();
        builder.Services.AddAssistantAi(builder.Configuration);
        builder.Services.AddFiscalJobProcessors();
        builder.Services.AddHostedService<JobWorker>();

        // Every registration must resolve at start, and no scoped service may be captured by a singleton.
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions
        {
            ValidateOnBuild = true,
            ValidateScopes = true,
        }));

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
