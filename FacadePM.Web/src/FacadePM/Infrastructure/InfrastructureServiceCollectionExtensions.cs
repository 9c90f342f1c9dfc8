/*
 * Registers the program's infrastructure in the dependency-injection container. It settles one
 * SQLite connection string, registers the EF Core context factory and a scoped context built from
 * it, then adds the application services by area. ResolveSqliteConnectionString runs first and
 * creates the database folder, so the directory exists before any context opens the file. Most
 * services are scoped and share their scope's context; the update coordinators, the licence
 * authority and the two configuration objects are singletons for the whole process.
 */
using FacadePM.Application.Activities;
using FacadePM.Application.Admin;
using FacadePM.Application.Auth;
using FacadePM.Application.Commercial;
using FacadePM.Application.Dashboard;
using FacadePM.Application.DataExchange;
using FacadePM.Application.Documents;
using FacadePM.Application.EarnedValue;
using FacadePM.Application.Quality;
using FacadePM.Application.Reporting;
using FacadePM.Application.Resources;
using FacadePM.Application.Risk;
using FacadePM.Application.Safety;
using FacadePM.Application.Scheduling;
using FacadePM.Application.Updates;
using FacadePM.Infrastructure.Data;
using FacadePM.Stubs.FacadeOpsDesktop;
using FacadePM.Stubs.LicenceAuthority;
using FacadePM.Stubs.ReleaseServer;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// The file used when no connection string is configured, under the content root.
    /// </summary>
    public const string DefaultDatabaseFile = "App_Data/facadepm.db";

    /// <summary>
    /// Registers the SQLite context, its factory and the application services. A relative data
    /// source is resolved against the content root, and its folder is created.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration, string contentRootPath)
    {
        // A configured DefaultConnection is used as given. Only when it is absent does the
        // App_Data default apply. Either form is then resolved the same way, so a relative path in
        // configuration is also anchored at the content root rather than at the working directory.
        var connectionString = ResolveSqliteConnectionString(
            configuration.GetConnectionString("DefaultConnection") ?? $"Data Source={DefaultDatabaseFile}",
            contentRootPath);
        // The factory is scoped instead of the default singleton. The options lambda captures the
        // resolved string, so every context it creates opens the same file. Pages that inject
        // IDbContextFactory create and dispose their own short-lived contexts from it.
        services.AddDbContextFactory<FacadePmDbContext>(
            options => options.UseSqlite(connectionString),
            ServiceLifetime.Scoped);
        // Constructor injection of FacadePmDbContext receives this instance: one per scope, made
        // by the factory and disposed by the container when the scope ends. Scoped services in one
        // scope therefore share its change tracker.
        services.AddScoped(provider => provider.GetRequiredService<IDbContextFactory<FacadePmDbContext>>().CreateDbContext());

        // Start, sign-in, admin, licence
        services.AddScoped<ApplicationAuditService>();
        services.AddScoped<ApplicationSettingsService>();
        services.AddScoped<LocalUserService>();
        // The registered class answers every VerifyActivationAsync call with a refused decision,
        // whatever the request holds.
        services.AddSingleton<ILicenceAuthority, RefusingLicenceAuthority>();
        services.AddScoped<ApplicationLicenceService>();
        services.AddScoped<CommercialFeatureGate>();
        services.AddScoped<SchedulePrintRevisionService>();
        // The provider name is read once, at registration; an unset key passes null.
        // InstalledRuntimePaths.ApplySqliteConfiguration writes this key and DefaultConnection, so
        // it must run before AddInfrastructure for its values to be seen.
        services.AddSingleton(new DatabaseProfile(configuration["Database:Provider"]));
        services.AddScoped<DatabaseMaintenanceService>();
        services.AddScoped<DatabaseBackupService>();
        services.AddScoped<SupportDiagnosticsService>();

        // Updates
        services.AddHttpClient();
        // The section is bound once into a singleton. A missing section gives a
        // default-constructed options object instead of null, so consumers always receive an
        // instance.
        services.AddSingleton(configuration.GetSection(FacadeOpsDesktopClientOptions.SectionName).Get<FacadeOpsDesktopClientOptions>() ?? new FacadeOpsDesktopClientOptions());
        services.AddSingleton<IFacadeOpsDesktopSession, StandInFacadeOpsDesktopSession>();
        services.AddSingleton<IInstallerSignatureVerifier, StandInInstallerSignatureVerifier>();
        services.AddSingleton<IUpdateVersionProvider, AssemblyUpdateVersionProvider>();
        services.AddScoped<UpdateDiscoveryService>();
        // These coordinators are singletons. Any scoped service, such as UpdateDiscoveryService or
        // the context, taken in their constructors would be held for the process lifetime, and
        // resolving it from the root provider fails under scope validation.
        services.AddSingleton<IUpdateCheckCoordinator, UpdateCheckCoordinator>();
        services.AddSingleton<IUpdateInstallationCoordinator, UpdateInstallationCoordinator>();
        services.AddSingleton<UpdateCheckScheduleLoop>();

        // Projects, site structure, notes, portfolio
        services.AddScoped<ActivityLogService>();
        services.AddScoped<PortfolioDashboardService>();

        // Activities and dependencies
        services.AddScoped<FacadeActivityService>();
        services.AddScoped<FacadeActivityRelationshipService>();
        services.AddScoped<ActivityDependencyService>();

        // WBS, calendars, programme exchange
        services.AddScoped<ProjectWbsService>();
        services.AddScoped<ProgrammeDataExchangeService>();

        // Scheduling engine and schedule analysis
        services.AddScoped<ProjectCalendarService>();
        services.AddScoped<WorkingDayService>();
        services.AddScoped<ProjectScheduleCalculationService>();
        services.AddScoped<ProjectScheduleStatusDateService>();
        services.AddScoped<CriticalPathService>();
        services.AddScoped<ScheduleDashboardService>();
        services.AddScoped<LookaheadPlanningService>();
        services.AddScoped<ScheduleDelayImpactService>();
        services.AddScoped<ScheduleRecoveryScenarioService>();
        services.AddScoped<ScheduleReportingPackService>();

        // Baselines and change control
        services.AddScoped<ScheduleBaselineService>();
        services.AddScoped<ScheduleBaselineAssignmentService>();
        services.AddScoped<ScheduleChangeProposalService>();
        services.AddScoped<ScheduleChangeApprovalService>();
        services.AddScoped<ScheduleChangeReversalService>();
        services.AddScoped<ScheduleGovernanceGuardrailService>();
        services.AddScoped<ScheduleGovernanceDashboardService>();

        // Resources
        services.AddScoped<ResourceManagementService>();
        services.AddScoped<ActivityResourceAssignmentService>();
        services.AddScoped<ResourceDemandService>();
        services.AddScoped<ResourcePlanningService>();
        services.AddScoped<ResourceOperationsService>();
        services.AddScoped<ResourceAwarePlanningReviewService>();
        services.AddScoped<ResourceLevellingService>();

        // Schedule builder
        services.AddScoped<ScheduleOutlineService>();

        // Commercial and earned value
        services.AddScoped<DashboardMetricsService>();
        services.AddScoped<ProgressClaimSuggestionService>();
        services.AddScoped<ProgressClaimReportService>();
        services.AddScoped<CashFlowForecastGenerationService>();
        services.AddScoped<EarnedValueService>();

        // Quality
        services.AddScoped<QualityInspectionService>();
        services.AddScoped<QualityDefectService>();
        services.AddScoped<ItpHandoverService>();

        // Risks and safety
        services.AddScoped<ProjectRiskService>();
        services.AddScoped<SafetyObservationService>();

        // Document control
        services.AddScoped<ProjectDocumentService>();
        services.AddScoped<ProjectRfiService>();
        services.AddScoped<ProjectSubmittalService>();
        services.AddScoped<DocumentControlDashboardService>();

        // Report packs
        services.AddScoped<ProjectStatusPackService>();
        services.AddScoped<DashboardExportPackService>();

        return services;
    }

    /// <summary>
    /// Example: "Data Source=App_Data/facadepm.db" under /srv/app becomes
    /// "Data Source=/srv/app/App_Data/facadepm.db".
    /// </summary>
    public static string ResolveSqliteConnectionString(string connectionString, string contentRootPath)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);
        // Only a non-blank, relative path other than :memory: is rebased. Path.GetFullPath also
        // collapses segments such as ../ against the content root. A rooted path, as
        // InstalledRuntimePaths writes, is kept.
        if (!string.IsNullOrWhiteSpace(builder.DataSource) && builder.DataSource != ":memory:" && !Path.IsPathRooted(builder.DataSource))
            builder.DataSource = Path.GetFullPath(Path.Combine(contentRootPath, builder.DataSource));
        // The folder is created for rooted and rebased paths alike. CreateDirectory does nothing
        // when the folder exists, and an empty data source yields no folder, so nothing is
        // created.
        var folder = Path.GetDirectoryName(builder.DataSource);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        // Other keywords of the input string are kept; only Data Source may differ from what was
        // passed in.
        return builder.ToString();
    }
}
