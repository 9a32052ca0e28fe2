using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Billing;
using PririVel.Application.Drive;
using PririVel.DependencyInjection;
using PririVel.Infrastructure.Persistence;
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
        // Registered first: hosted services start in order, so the schema is in place before any
        // other part of the program touches the database.
        builder.Services.AddHostedService<DatabaseSchemaApplication>();

        // Ports that an outside provider serves, handed in before AddFiscalRecords so that its
        // fail-closed fallbacks stay out: the stand-ins of stubs/ (README, "Stand-ins").
        builder.Services.AddScoped<IInvoiceExtractor, InvoiceExtractorStandIn>();
        builder.Services.AddScoped<IBankStatementExtractor, BankStatementExtractorStandIn>();
        builder.Services.AddScoped<BillingGatewayStandIn>();
        builder.Services.AddScoped<IAccountingSubscriptionGateway>(sp => sp.GetRequiredService<BillingGatewayStandIn>());
        builder.Services.AddScoped<IDirectSubscriptionNonRenewalGateway>(sp => sp.GetRequiredService<BillingGatewayStandIn>());

        builder.Services.Configure<PostmarkOptions>(builder.Configuration.GetSection("Postmark"));
        builder.Services.Configure<AccountingSubscriptionPlansOptions>(builder.Configuration.GetSection("AccountingSubscriptionPlans"));
        builder.Services.Configure<OAuthAuthorizationServerOptions>(builder.Configuration.GetSection("OAuthAuthorizationServer"));
        builder.Services.Configure<BillingPlansOptions>(builder.Configuration.GetSection("BillingPlans"));
        builder.Services.Configure<AccountingFreePlanOptions>(builder.Configuration.GetSection("AccountingFreePlan"));
        builder.Services.Configure<FinancialEngineFeaturesOptions>(builder.Configuration.GetSection("FinancialEngineFeatures"));
        builder.Services.Configure<RegistrationSecurityOptions>(builder.Configuration.GetSection("RegistrationSecurity"));
        builder.Services.Configure<UploadTicketOptions>(builder.Configuration.GetSection("UploadTicket"));
        builder.Services.Configure<RefreshTokenOptions>(builder.Configuration.GetSection("RefreshToken"));
        builder.Services.Configure<BackgroundJobsOptions>(builder.Configuration.GetSection("BackgroundJobs"));
        builder.Services.Configure<DriveMirrorRelocationOptions>(builder.Configuration.GetSection("DriveMirrorRelocation"));
        builder.Services.Configure<DriveFolderOptions>(builder.Configuration.GetSection("DriveFolder"));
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

/// <summary>Applies the library's schema at start; a wrong connection string stops the program.</summary>
internal sealed class DatabaseSchemaApplication(NpgsqlDataSource dataSource) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => DatabaseSchema.ApplyAsync(dataSource, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
