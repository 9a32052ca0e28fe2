/*
 * Registers the fiscal job processor, the maintenance tasks and a singleton catalog.
 * TryAddEnumerable skips a service and implementation pair that is already present, so calling
 * this twice adds no duplicates, while distinct implementations still accumulate under the same
 * interface. The catalog is built from the service provider on first resolve.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PririVel.Abstractions.Jobs;
using PririVel.Application.BankMovements;
using PririVel.Application.Delivery;
using PririVel.Application.Drive;
using PririVel.Application.Exports;
using PririVel.Application.Invoices;
using PririVel.Application.Jobs;
using PririVel.Application.Reconciliation;
using PririVel.Application.Tenancy;

namespace PririVel.DependencyInjection;

/// <summary>
/// Central registration point for fiscal job processors.
/// </summary>
public static class JobProcessorServiceCollectionExtensions
{
    public static IServiceCollection AddFiscalJobProcessors(this IServiceCollection services)
    {
        // Scoped lifetime means each resolution scope gets its own instance of every processor and
        // task.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobProcessor, CreateZipDocumentsProcessor>());
        // All maintenance tasks share one interface, so consumers receive them together by
        // resolving an IEnumerable of IJobMaintenanceTask, in registration order.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, DocumentExportMaintenanceService>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, TenantClosureMaintenanceTask>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, DriveMirrorRelocationMaintenanceTask>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, DriveMirrorUploadMaintenanceTask>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, BankStatementUploadProcessingTask>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, BankStatementLineReprocessTask>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, MonthlyReconciliationSummaryTask>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, InvoiceProcessingTask>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, DeliveryOutboxTask>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IJobMaintenanceTask, TenantInviteExpiryTask>());
        // The factory runs once, on first resolve. TryAddSingleton leaves any catalog registered
        // earlier in place, and then this factory is never used.
        services.TryAddSingleton<IJobProcessorCatalog>(sp => JobProcessorCatalog.Build(sp));
        return services;
    }
}
