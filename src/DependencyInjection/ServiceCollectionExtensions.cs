/*
 * Registers the application's options, services, repositories and provider ports on one
 * IServiceCollection through the AddFiscalRecords extension method, which returns the same
 * collection so calls can chain. Most entries are scoped, so each request or scope gets its own
 * instances, while a few shared caches, factories and token services are singletons and one hosted
 * service runs in the background. Several concrete adapters are registered once and then forwarded
 * to narrower interfaces through factory lambdas, so those interfaces share one instance per
 * scope. TryAdd entries let a host that registers its own implementation first replace the
 * fail-closed defaults for extraction, payments, the assistant, PDF handling and closure
 * reauthentication. A private dispatcher that refuses every subscription is added as the fallback
 * delivery dispatcher.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Billing;
using PririVel.Application.Assistant;
using PririVel.Abstractions.Delivery;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Abstractions.Google;
using PririVel.Application.Google;
using PririVel.Application.Exports;
using PririVel.Application.EFatura;
using PririVel.Application.Delivery;
using PririVel.Application.Drive;
using PririVel.Application.Files;
using PririVel.Application.Identity;
using PririVel.Application.Invoices;
using PririVel.Application.Financial;
using PririVel.Application.Jobs;
using PririVel.Application.Billing;
using PririVel.Application.Communication;
using PririVel.Application.Knowledge;
using PririVel.Application.Platform;
using PririVel.Application.Reconciliation;
using PririVel.Application.Tenancy;
using PririVel.Application.Uploads;
using PririVel.Application.Metering;
using PririVel.Domain.Delivery;
using PririVel.Infrastructure.Delivery;
using PririVel.Infrastructure.Email;
using PririVel.Infrastructure.Google;
using PririVel.Infrastructure.Persistence;
using PririVel.Infrastructure.Files;
using PririVel.Infrastructure.Pdf;
using PririVel.Options;
using PririVel.Application.OAuth;
using PririVel.Application.Security;

namespace PririVel.DependencyInjection;

/// <summary>
/// Holds only the AddFiscalRecords registration method and the private fallback delivery dispatcher
/// it registers.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Call it once per collection. Repeated calls add duplicate AddScoped and AddSingleton
    /// entries, so a single resolve gets the last copy and IEnumerable resolves get every copy.
    /// TryAdd and TryAddEnumerable entries are not duplicated. When configureDriveFolders is null,
    /// DriveFolderOptions is only registered, so IOptions&lt;DriveFolderOptions&gt; yields the
    /// type's default property values. Otherwise the delegate runs the first time the options are
    /// built.
    /// </summary>
    public static IServiceCollection AddFiscalRecords(this IServiceCollection services, Action<DriveFolderOptions>? configureDriveFolders = null)
    {
        // These options are safe defaults; the host decides how to configure them based on its own settings.
        if (configureDriveFolders is null)
            services.AddOptions<DriveFolderOptions>();
        else
            services.Configure(configureDriveFolders);

        // AddOptions only makes IOptions<T> resolvable. Nothing is bound here, so unless the host
        // configures these types they keep whatever defaults their properties declare.
        services.AddOptions<BillingPlansOptions>();
        services.AddOptions<AccountingSubscriptionPlansOptions>();
        services.AddOptions<AccountingFreePlanOptions>();
        services.AddOptions<FinancialEngineFeaturesOptions>();
        services.AddOptions<RegistrationSecurityOptions>();

        // Shared application services.
        services.AddSingleton<IPlanPolicyProvider, PlanPolicyProvider>();
        // Scoped means one instance per scope. These services can therefore depend on the scoped
        // repositories and IUnitOfWork registered further down. Order does not matter between
        // plain Add calls, because dependencies are looked up only at resolution time.
        services.AddScoped<BillingPlanChangePolicyService>();
        services.AddScoped<BillingOverviewService>();
        services.AddScoped<BillingWebhookOrchestrationService>();
        services.AddScoped<DirectSubscriptionNonRenewalService>();
        services.AddScoped<DirectSubscriptionStateSynchronizationService>();
        services.AddScoped<ProcessingPackageCatalogService>();
        services.AddScoped<UserCapacityPackageCatalogService>();
        services.AddScoped<TenantCreationPackageCatalogService>();
        services.AddScoped<ProcessingCreditsService>();
        services.AddScoped<AccountingProcessingService>();
        services.AddScoped<SponsoredDriveIngestionService>();
        services.AddScoped<AccountingFirmEntitlementService>();
        services.AddScoped<AccountingClientCapacityService>();
        services.AddScoped<AccountingClientOwnCapacityService>();
        // Expose the entitlement service through the narrow capacity-guard port.
        services.AddScoped<IAccountingFirmCapacityGuard>(sp => sp.GetRequiredService<AccountingFirmEntitlementService>());
        services.AddScoped<AccountingFirmOnboardingService>();
        services.AddScoped<AccountingProcessingAdministrationService>();
        services.AddScoped<AccountingProcessingReadService>();
        services.AddScoped<AccountingProcessingClientReadService>();
        // The cache is a singleton, so every scope and the hosted refresh service that inject it
        // share one instance. Because of that, it should not hold scoped services such as
        // repositories or the unit of work.
        services.AddSingleton<PlanCatalogCache>();
        // AddHostedService registers the refresh service as a singleton that the host starts and
        // stops with the application, outside any request scope.
        services.AddHostedService<PlanCatalogRefreshService>();
        services.AddScoped<AccountingSubscriptionPlanCatalog>();
        services.AddScoped<AccountingSubscriptionService>();
        services.AddScoped<AccountingSubscriptionWebhookService>();
        services.AddScoped<AccountingClientPlanService>();
        services.AddScoped<UserCapacityCreditsService>();
        services.AddScoped<TenantCreationCreditsService>();
        services.AddScoped<AdminCommunicationPolicyService>();

        services.AddScoped<IDriveFolderResolver, DriveFolderResolver>();
        services.AddScoped<ITenantDriveRootFolderService, TenantDriveRootFolderService>();
        services.AddScoped<IGoogleDriveAuthService, GoogleDriveAuthService>();
        // This type-to-type entry and the concrete GoogleDriveService entry below are independent.
        // Within one scope, resolving the interface and resolving the concrete type therefore give
        // two separate GoogleDriveService instances, unlike the factory-forwarded ports elsewhere
        // in this method.
        services.AddScoped<IGoogleDriveFileService, GoogleDriveService>();
        services.AddScoped<IGoogleTokenRepository, GoogleTokenRepository>();
        // Also registered as its concrete type for consumers that depend on it directly.
        services.AddScoped<GoogleDriveService>();
        services.AddScoped<DriveOAuthService>();
        services.AddScoped<TenantPlanResolver>();
        services.AddScoped<TenantLimitPolicy>();
        services.AddScoped<TenantCapacityPolicy>();
        services.AddScoped<TenantQuotaService>();
        services.AddScoped<InvoiceReprocessPolicy>();
        services.AddScoped<IInvoiceDriveSyncService, InvoiceDriveSyncService>();
        services.AddScoped<RateLimitService>();
        services.AddScoped<DocumentTagNormalizer>();
        services.AddScoped<IBankMovementMatchSuggestionService, BankMovementMatchSuggestionService>();
        services.AddScoped<IInvoicePaymentMatchService, InvoicePaymentMatchService>();
        services.AddScoped<IInvoiceReconciliationCommandService, InvoiceReconciliationCommandService>();
        services.AddScoped<IBankMovementAllocationService, BankMovementAllocationService>();
        services.AddScoped<IBankMovementReconciliationReadService, BankMovementReconciliationReadService>();
        services.AddScoped<MonthlyReconciliationSummaryPolicy>();
        services.AddScoped<IMonthlyReconciliationSummaryService, MonthlyReconciliationSummaryService>();
        services.AddScoped<IReconciliationEnrichmentService, ReconciliationEnrichmentService>();
        services.AddScoped<IReconciliationDriftService, ReconciliationDriftService>();
        services.AddScoped<OnboardingService>();
        services.AddScoped<IRegistrationRiskPolicyService, RegistrationRiskPolicyService>();
        services.AddScoped<EmailConfirmationService>();
        services.AddScoped<WelcomeEmailService>();
        services.AddScoped<PasswordResetService>();
        services.AddScoped<RefreshTokenService>();
        // OAuth and upload-ticket options are registered unconfigured, like the options at the
        // top. Their position among the service entries has no effect on resolution.
        services.AddOptions<OAuthAuthorizationServerOptions>();
        services.AddScoped<IOAuthClientService, OAuthClientService>();
        services.AddScoped<IOAuthAuthorizationService, OAuthAuthorizationService>();
        services.AddScoped<IOAuthTokenService, OAuthTokenService>();
        services.AddScoped<IOAuthGrantService, OAuthGrantService>();
        services.AddOptions<UploadTicketOptions>();
        services.AddScoped<IUploadTicketService, UploadTicketService>();
        services.AddScoped<UserAccountDeletionService>();
        services.AddScoped<AuthCoreService>();
        services.AddScoped<InvitationService>();
        services.AddScoped<IFinancialTransactionWriteService, FinancialTransactionWriteService>();
        services.AddScoped<FinancialTransactionDeduplicationService>();
        services.AddScoped<IFinancialFlowService, FinancialFlowService>();
        services.AddScoped<IBankStatementIngestionService, BankStatementIngestionService>();
        services.AddScoped<BankStatementUploadIntakeService>();
        services.AddScoped<IBankStatementMeterRepository, BankStatementMeterRepository>();
        // The metering service and its repository are both scoped, so a meter resolved in a scope
        // works with that scope's repository instance.
        services.AddScoped<IBankStatementMeter, BankStatementMeteringService>();
        services.AddScoped<IBankStatementMovementDeduplicationService, BankStatementMovementDeduplicationService>();
        services.AddScoped<IBankStatementDuplicateCleanupService, BankStatementDuplicateCleanupService>();
        services.AddScoped<IBankStatementOperationTypeResolver, BankStatementOperationTypeResolver>();
        services.AddScoped<IBankStatementCounterpartyResolver, BankStatementCounterpartyResolver>();
        services.AddScoped<IBankStatementExtractionPostProcessor, BankStatementExtractionPostProcessor>();
        services.AddScoped<IBankMovementCounterpartyAliasProposalService, BankMovementCounterpartyAliasProposalService>();
        services.AddScoped<ITransactionClassificationService, TransactionClassificationService>();
        services.AddScoped<IBankStatementFinancialPostingService, BankStatementFinancialPostingService>();
        services.AddScoped<IBankStatementImportLineCreationService, BankStatementImportLineCreationService>();
        services.AddScoped<IBankStatementQualityService, BankStatementQualityService>();
        services.AddScoped<IBankStatementCutoverGateService, BankStatementCutoverGateService>();
        services.AddScoped<IBankStatementManualOverrideService, BankStatementManualOverrideService>();
        services.AddScoped<IBankStatementHistoricalBackfillService, BankStatementHistoricalBackfillService>();
        services.AddScoped<IBankStatementLineReprocessService, BankStatementLineReprocessService>();
        services.AddScoped<IRetryPolicyService, RetryPolicyService>();
        services.AddScoped<IDeliveryService, DeliveryService>();
        services.AddScoped<IWebhookFeatureGate, WebhookFeatureGate>();
        services.AddScoped<IWebhookReplayService, WebhookReplayService>();

        services.AddScoped<TenantService>();
        services.AddScoped<ManagedClientService>();
        services.AddScoped<AccountingPortfolioService>();
        services.AddScoped<AccountingWorkDistributionService>();
        services.AddScoped<AccountingPendingWorkService>();
        services.AddScoped<AccountingMonthlyReadinessService>();
        services.AddScoped<AccountingPortfolioAttentionService>();
        services.AddScoped<AccountingClientDocumentSearchService>();
        services.AddScoped<AccountingClientCorrelationService>();
        services.AddOptions<AssistantBudgetOptions>();
        // Consumers can inject AssistantBudgetOptions directly instead of
        // IOptions<AssistantBudgetOptions>. Each scope reads Value from the singleton IOptions, so
        // every scope sees the same configured values.
        services.AddScoped(provider => provider.GetRequiredService<IOptions<AssistantBudgetOptions>>().Value);
        services.AddOptions<AssistantActionOptions>();
        // Built by hand instead of by constructor injection, so the second constructor argument is
        // always passed as null. Because this is a singleton, the options value is read once, at
        // the first resolution, and kept for the life of the container.
        services.AddSingleton(provider => new AssistantActionTokenService(
            provider.GetRequiredService<IOptions<AssistantActionOptions>>().Value, null));
        services.AddScoped<AccountingAssistantActionService>();
        services.AddScoped<AccountingPortfolioInsightsService>();
        services.AddScoped<IAccountingClientHistoryRepository, AccountingClientHistoryRepository>();
        services.AddScoped<AccountingClientHistoryService>();
        services.AddScoped<AssistantOrchestrator>();
        services.AddOptions<AssistantConversationOptions>();
        services.AddScoped<IAssistantConversationRepository, AssistantConversationRepository>();
        services.AddScoped<AssistantConversationService>();
        services.AddScoped<IAccountingKnowledgeRepository, AccountingKnowledgeRepository>();
        services.AddScoped<IPlatformAdminRepository, PlatformAdminRepository>();
        services.AddScoped<IPlatformAuditRepository, PlatformAuditRepository>();
        services.AddScoped<IPlatformFirmReadRepository, PlatformFirmReadRepository>();
        services.AddScoped<IAccountingFirmVerificationRepository, AccountingFirmVerificationRepository>();
        services.AddScoped<IPlatformUserReadRepository, PlatformUserReadRepository>();
        services.AddScoped<IPlatformKnowledgeCatalogRepository, PlatformKnowledgeCatalogRepository>();
        services.AddScoped<PlatformAccessService>();
        services.AddScoped<PlatformAuditService>();
        services.AddScoped<PlatformOverviewService>();
        services.AddScoped<PlatformFirmService>();
        services.AddScoped<PlatformPlanService>();
        services.AddScoped<PlatformUserService>();
        services.AddScoped<PlatformKnowledgeService>();
        services.AddScoped<PlatformConfigurationService>();
        services.AddScoped<AccountingFirmVerificationService>();
        services.AddScoped<AccountingKnowledgeService>();
        services.AddScoped<IAccountingAttentionFeedbackRepository, AccountingAttentionFeedbackRepository>();
        services.AddScoped<AccountingClientActivityService>();
        services.AddScoped<AccountingDocumentRequestReminderService>();
        services.AddScoped<AccountingRelationshipApprovalService>();
        services.AddScoped<AccountingRelationshipCapabilityService>();
        services.AddScoped<ClientUserManagementService>();
        services.AddScoped<AccountingClientNotificationService>();
        services.AddScoped<ITenantClosureRepository, TenantClosureRepository>();
        // The factory runs in the resolving scope, and the email-sender Func captures that scope's
        // provider, so IEmailSender is resolved only when the Func is invoked. The logger uses
        // GetService and arrives as null when logging is not registered. The other arguments use
        // GetRequiredService and throw InvalidOperationException when missing. IConfiguration is
        // not registered in this method, so the host must supply it.
        services.AddScoped<TenantClosureNotificationService>(sp => new TenantClosureNotificationService(
            sp.GetRequiredService<ITenantRepository>(),
            sp.GetRequiredService<ITenantUserRepository>(),
            () => sp.GetRequiredService<IEmailSender>(),
            sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<TenantClosureNotificationService>>()));
        // The password-based reauthentication is always registered as its concrete type. The
        // interface entry below is added only if no IClosureReauthenticationVerifier exists yet.
        // If a host registered its own verifier earlier, that one is resolved through the
        // interface, and this class is reachable only by its concrete type.
        services.AddScoped<PasswordClosureReauthentication>();
        services.TryAddScoped<IClosureReauthenticationVerifier>(sp =>
            sp.GetRequiredService<PasswordClosureReauthentication>());
        // Singleton, so whatever closure state the cache holds is shared by every scope and
        // request for the life of the container.
        services.AddSingleton<TenantClosureStateCache>();
        services.AddScoped<TenantActivityGate>();
        services.AddScoped<TenantClosureService>();
        services.AddScoped<AccountingSponsorshipService>();
        services.AddScoped<PendingAttentionService>();
        services.AddScoped<CompanyExperienceContextResolver>();
        services.AddScoped<DelegatedTenantAccessService>();
        services.AddScoped<DashboardSummaryService>();
        services.AddScoped<InvoiceUploadIngestionService>();
        services.AddScoped<EFaturaImportService>();
        services.AddScoped<EFaturaQueryService>();
        services.AddScoped<EFaturaRecordDetailService>();
        services.AddScoped<EFaturaDocumentMatchingService>();
        services.AddScoped<EFaturaDocumentRequestService>();
        services.AddScoped<InvoiceDuplicateDetectionService>();
        // LocalFileStorageService is registered once, and ILocalFileStorageService,
        // IDeliveryPdfStorage and IExportArtifactStorage all forward to it. Within one scope all
        // three ports therefore resolve to the same instance.
        services.AddScoped<LocalFileStorageService>();
        services.AddScoped<ILocalFileStorageService>(sp => sp.GetRequiredService<LocalFileStorageService>());
        services.AddScoped<IDeliveryPdfStorage>(sp => sp.GetRequiredService<LocalFileStorageService>());
        services.AddScoped<IDeliveryPdfRepository, DeliveryPdfRepository>();
        // PdfSharp-backed converter and verifier; TryAdd keeps an earlier host registration.
        services.TryAddSingleton<IDeliveryPdfConverter, ImageToPdfConverter>();
        // These two are singletons, so one converter and one verifier are shared by every scope
        // and may be called by concurrent requests.
        services.TryAddSingleton<IPdfArtifactVerifier, PdfArtifactVerifier>();
        services.AddScoped<DocumentPdfService>();
        services.AddScoped<DocumentPdfAccessService>();
        services.AddScoped<DeliveryPdfMaterializationService>();

        // IUnitOfWork is scoped, so every consumer in one scope that injects it gets the same
        // instance. The factory is a singleton, so singleton or hosted consumers that should not
        // hold a scoped unit of work can take the factory instead.
        services.AddScoped<IUnitOfWork, NpgsqlUnitOfWork>();
        services.AddSingleton<IUnitOfWorkFactory, NpgsqlUnitOfWorkFactory>();
        services.AddScoped<IGoogleOAuthTokenRepository, GoogleOAuthTokenRepository>();
        services.AddScoped<ITenantDriveConnectionRepository, TenantDriveConnectionRepository>();
        services.AddScoped<ITenantRepository, TenantRepository>();
        services.AddScoped<IAccountingRelationshipRepository, AccountingRelationshipRepository>();
        services.AddScoped<IAccountingSponsorshipRepository, AccountingSponsorshipRepository>();
        services.AddScoped<IPendingAttentionRepository, PendingAttentionRepository>();
        services.AddScoped<IDocumentDelegatedProvenanceRepository, DocumentDelegatedProvenanceRepository>();
        services.AddScoped<IAccountingClientActivityRepository, AccountingClientActivityRepository>();
        services.AddScoped<IEFaturaImportDelegatedProvenanceRepository, EFaturaImportDelegatedProvenanceRepository>();
        services.AddScoped<ITenantUserRepository, TenantUserRepository>();
        services.AddScoped<ITenantInviteRepository, TenantInviteRepository>();
        services.AddScoped<ITenantBillingRepository, TenantBillingRepository>();
        services.AddScoped<IDirectSubscriptionStateRepository, DirectSubscriptionStateRepository>();
        services.AddScoped<ITenantUsageRepository, TenantUsageRepository>();
        services.AddScoped<IBillingCheckoutFulfillmentRepository, BillingCheckoutFulfillmentRepository>();
        services.AddScoped<IProcessingPackageAdminRepository, ProcessingCreditsRepository>();
        // Expose each credit extension behind its own segregated admin port so
        // callers depend on a single package's administrative views instead of
        // the whole package-agnostic repository.
        services.AddScoped<IUserCapacityPackageAdminRepository, UserCapacityCreditsRepository>();
        services.AddScoped<ITenantCreationPackageAdminRepository, TenantCreationCreditsRepository>();
        // This entry is type-to-type, not forwarded through a factory. Within one scope this
        // interface and IProcessingPackageAdminRepository therefore get separate
        // ProcessingCreditsRepository instances. The same applies to the user-capacity and
        // tenant-creation repositories, to the two InvoiceRepository ports, and to the two
        // reprocess-job ports below.
        services.AddScoped<IProcessingCreditsRepository, ProcessingCreditsRepository>();
        services.AddScoped<IAccountingProcessingRepository, AccountingProcessingRepository>();
        services.AddScoped<IAccountingProcessingReadRepository, AccountingProcessingReadRepository>();
        services.AddScoped<IAccountingProcessingAdministrationRepository, AccountingProcessingAdministrationRepository>();
        services.AddScoped<IAccountingSubscriptionRepository, AccountingSubscriptionRepository>();
        services.AddScoped<IPlanCatalogRepository, PlanCatalogRepository>();
        services.AddScoped<IPlanAssignmentRepository, PlanAssignmentRepository>();
        services.AddScoped<IAccountingFirmRepository, AccountingFirmRepository>();
        services.AddScoped<IAccountingClientPlanRepository, AccountingClientPlanRepository>();
        services.AddScoped<IUserCapacityCreditsRepository, UserCapacityCreditsRepository>();
        services.AddScoped<ITenantCreationCreditsRepository, TenantCreationCreditsRepository>();
        // IInvoiceRepository and IInvoiceManagementRepository each have their own
        // InvoiceRepository registration, so they resolve to distinct instances in the same scope.
        services.AddScoped<IInvoiceRepository, InvoiceRepository>();
        services.AddScoped<IInvoiceManagementRepository, InvoiceRepository>();
        services.AddScoped<IGeminiUsageRepository, GeminiUsageRepository>();
        services.AddScoped<IUserUsageRepository, UserUsageRepository>();
        services.AddScoped<UserUsageService>();
        services.AddScoped<IGeminiUsageRecorder, GeminiUsageRecorder>();
        services.AddScoped<IInvoiceLineRepository, InvoiceLineRepository>();
        services.AddScoped<IBankMovementRepository, BankMovementRepository>();
        services.AddScoped<IBankMovementLedgerSummaryRepository, BankMovementLedgerSummaryRepository>();
        services.AddScoped<IBankMovementAllocationRepository, BankMovementAllocationRepository>();
        services.AddScoped<IReconciliationEnrichmentRepository, ReconciliationEnrichmentRepository>();
        services.AddScoped<IReconciliationDriftRepository, ReconciliationDriftRepository>();
        services.AddScoped<IDocumentEntityTagRepository, DocumentEntityTagRepository>();
        services.AddScoped<IInvoicePaymentReferenceRepository, InvoicePaymentReferenceRepository>();
        services.AddScoped<IInvoiceDriveReprocessJobRepository, InvoiceDriveReprocessJobRepository>();
        services.AddScoped<IInvoiceDriveReprocessJobAdminRepository, InvoiceDriveReprocessJobRepository>();
        services.AddScoped<IMonthlyReconciliationSummaryRepository, MonthlyReconciliationSummaryRepository>();
        // Background-job options are registered unconfigured, like the other options types, and
        // keep their declared defaults unless the host configures them.
        services.AddOptions<BackgroundJobsOptions>();
        // The concrete repository is the only type-to-type entry here. Both job ports below
        // forward to it, so in one scope the full job port and the worker port share a single
        // instance.
        services.AddScoped<BackgroundJobRepository>();
        services.AddScoped<IBackgroundJobRepository>(sp => sp.GetRequiredService<BackgroundJobRepository>());
        // Worker reads go through a separate, narrower port over the same adapter.
        services.AddScoped<IJobWorkerCapabilityRepository>(sp => sp.GetRequiredService<BackgroundJobRepository>());
        services.AddScoped<IDocumentExportRepository, DocumentExportRepository>();
        // Export artifacts go through the same scoped LocalFileStorageService instance that backs
        // local file storage and delivery PDF storage.
        services.AddScoped<IExportArtifactStorage>(sp => sp.GetRequiredService<LocalFileStorageService>());
        services.AddScoped<JobLifecycleService>();
        services.AddScoped<DocumentExportService>();
        services.AddScoped<DocumentExportMaintenanceService>();
        services.AddScoped<IDocumentDriveMirrorRepository, DocumentDriveMirrorRepository>();
        services.AddOptions<DriveMirrorRelocationOptions>();
        // The backoff is a singleton, so any state it keeps survives across scopes, while the
        // relocation repository, gateway and service around it are rebuilt for each scope.
        services.AddSingleton<DriveMirrorRelocationBackoff>();
        services.AddScoped<IDriveMirrorRelocationRepository, DriveMirrorRelocationRepository>();
        services.AddScoped<IDriveMirrorRelocationGateway, GoogleDriveMirrorRelocationGateway>();
        services.AddScoped<DriveMirrorRelocationService>();
        services.AddScoped<IBankMovementCounterpartyAliasRepository, BankMovementCounterpartyAliasRepository>();
        services.AddScoped<IBankMovementCounterpartyAliasProposalRepository, BankMovementCounterpartyAliasProposalRepository>();
        services.AddScoped<IFinancialAccountRepository, FinancialAccountRepository>();
        services.AddScoped<IFinancialTransactionRepository, FinancialTransactionRepository>();
        services.AddScoped<IFinancialTransactionMovementKeyRepository, FinancialTransactionMovementKeyRepository>();
        services.AddScoped<IBankStatementImportRepository, BankStatementImportRepository>();
        services.AddScoped<IBankStatementQualityRepository, BankStatementQualityRepository>();
        services.AddScoped<IBankStatementCutoverGateRepository, BankStatementCutoverGateRepository>();
        services.AddScoped<IBankStatementUploadRepository, BankStatementUploadRepository>();
        services.AddScoped<IEFaturaRepository, EFaturaRepository>();
        services.AddScoped<IEFaturaDocumentMatchRepository, EFaturaDocumentMatchRepository>();
        services.AddScoped<IEFaturaDocumentRequestRepository, EFaturaDocumentRequestRepository>();
        services.AddScoped<IEFaturaReconciliationOverviewRepository, EFaturaReconciliationOverviewRepository>();
        services.AddScoped<IEFaturaSupplierExemptionRepository, EFaturaSupplierExemptionRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IUserProfileRepository, UserProfileRepository>();
        services.AddScoped<IUserCredentialRepository, UserCredentialRepository>();
        services.AddScoped<IUserAccountDeletionRepository, UserAccountDeletionRepository>();
        services.AddScoped<IEmailConfirmationRepository, EmailConfirmationRepository>();
        services.AddScoped<IPasswordResetRepository, PasswordResetRepository>();
        services.AddScoped<IRefreshTokenRepository, RefreshTokenRepository>();
        services.AddScoped<IOAuthClientRepository, OAuthClientRepository>();
        services.AddScoped<IOAuthGrantRepository, OAuthGrantRepository>();
        services.AddScoped<IUploadTicketRepository, UploadTicketRepository>();
        services.AddScoped<IOAuthTokenRepository, OAuthTokenRepository>();
        services.AddScoped<IAdminUserCommunicationRepository, AdminUserCommunicationRepository>();
        services.AddScoped<IDeliveryRepository, DeliveryRepository>();
        services.AddScoped<IDeliverySubscriptionRepository, DeliverySubscriptionRepository>();
        services.AddScoped<IDeliveryAttemptRepository, DeliveryAttemptRepository>();
        services.AddScoped<IDeliveryExecutionLogRepository, DeliveryExecutionLogRepository>();
        services.AddScoped<IWebhookEventLogRepository, WebhookEventLogRepository>();
        // AddHttpClient registers IWebhookDispatcher as a typed client. It is transient and
        // receives an HttpClient created by IHttpClientFactory, which manages the underlying
        // handlers.
        services.AddHttpClient<IWebhookDispatcher, HttpWebhookDispatcher>();
        // TryAddEnumerable skips only an identical service and implementation pair, so
        // DeliveryDispatcher and the no-op dispatcher are both added.
        // IEnumerable<IDeliveryDispatcher> yields them in registration order. A single
        // IDeliveryDispatcher resolves to the last one registered.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IDeliveryDispatcher, DeliveryDispatcher>());
        // Fallback outbound dispatcher; it declines every subscription.
        services.TryAddEnumerable(
            ServiceDescriptor.Scoped<IDeliveryDispatcher, NoopDeliveryDispatcher>());
        services.AddScoped<IDriveFileDownloader, DriveFileDownloader>();
        services.AddScoped<IInvoiceRenamer, DriveInvoiceRenamer>();
        services.AddScoped<IDriveInvoiceScanner, DriveInvoiceScanner>();
        services.AddScoped<IInvoiceProcessor, InvoiceProcessor>();

        // AI and payment providers are deployment-specific, so fail closed unless the host provides SDK-backed ports.
        services.TryAddScoped<IInvoiceExtractor, MissingInvoiceExtractor>();
        services.TryAddScoped<IBankStatementExtractor, MissingBankStatementExtractor>();
        services.TryAddScoped<IAccountingSubscriptionGateway, MissingAccountingSubscriptionGateway>();
        // The assistant understands intent through a hosted provider, so it
        // also fails closed until one is wired in.
        services.TryAddScoped<IAssistantIntentModel, NullAssistantIntentModel>();
        services.TryAddScoped<IAssistantNarrator, NullAssistantNarrator>();

        // Another typed client, so HttpFileDownloader is transient and gets its HttpClient from
        // IHttpClientFactory.
        services.AddHttpClient<IHttpFileDownloader, HttpFileDownloader>();

        // Outbound email is sent through Postmark.
        services.AddScoped<IEmailSender, PostmarkEmailSender>();

        // Returning the same collection lets the host chain further registrations after this call.
        return services;
    }

    /// <summary>
    /// The fallback dispatcher that TryAddEnumerable places after DeliveryDispatcher. It reports
    /// failure instead of throwing, so a caller that reaches it gets a normal result object.
    /// </summary>
    private sealed class NoopDeliveryDispatcher : IDeliveryDispatcher
    {
        /// <summary>
        /// The subscription is never read, so this returns false for every input, including null.
        /// </summary>
        public bool CanDispatch(DeliverySubscription subscription)
        {
            return false;
        }

        /// <summary>
        /// Returns an already completed task without awaiting anything. The message, subscription
        /// and cancellation token are all ignored, so cancelling has no effect.
        /// </summary>
        public Task<DeliveryDispatchResult> DispatchAsync(
            DeliveryMessage message,
            DeliverySubscription subscription,
            CancellationToken ct)
        {
            // Success is always false with a fixed error message. No exception is thrown and no
            // delivery is attempted.
            return Task.FromResult(new DeliveryDispatchResult
            {
                Success = false,
                ErrorMessage = "No delivery dispatcher configured."
            });
        }
    }
}
