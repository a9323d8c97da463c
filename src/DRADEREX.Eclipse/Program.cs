/*
 * Builds and starts the web host: it layers configuration, routes logging through NLog, and sets
 * up Blazor server components with MudBlazor, API controllers and a SignalR log hub. It then
 * registers the supervisor's services as singletons grouped by feature. Several concrete services
 * are registered once and then exposed under extra interfaces or as hosted services by resolving
 * that same instance, so each keeps one shared state. After the build, a few singletons are
 * resolved early for their start-up effects, Raygun logging is attached when a key exists, and the
 * middleware and endpoints are mapped in order.
 */
using DRADEREX.Eclipse.Authentication;
using DRADEREX.Eclipse.Authorization;
using DRADEREX.Eclipse.Components;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Hubs;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Backup;
using DRADEREX.Eclipse.Services.Demo;
using DRADEREX.Eclipse.Services.Execution;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Migration;
using DRADEREX.Eclipse.Services.Setup;
using DRADEREX.Eclipse.Services.Telemetry;
using DRADEREX.Eclipse.Services.Workloads;
using DRADEREX.Eclipse.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Options;
using MudBlazor.Services;
using NLog.Web;

var builder = WebApplication.CreateBuilder(args);

// Settings saved at run time (the update channel) override appsettings.json and are re-read when
// the file changes.
builder.Configuration.AddJsonFile(SupervisorPaths.ConfigOverridesPath, optional: true, reloadOnChange: true);
// Binds the Supervisor section of the merged configuration, so SupervisorConfiguration reflects
// appsettings.json and the overrides file together.
builder.Services.Configure<SupervisorConfiguration>(builder.Configuration.GetSection("Supervisor"));

// Serves the framework's and MudBlazor's files when started from the build output (dotnet run) too.
builder.WebHost.UseStaticWebAssets();

// Removes the default logging providers, so log output goes only through NLog.
builder.Logging.ClearProviders();
builder.Host.UseNLog();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();
builder.Services.AddControllers();
builder.Services.AddSignalR();
// The default client calls the Supervisor's own API: its first listening address, with its key.
builder.Services.AddHttpClient(Options.DefaultName, (sp, client) =>
{
    // The address list is read each time a client is created; when the feature or list is empty,
    // no base address is set and callers must pass absolute URIs.
    var address = sp.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
    if (address != null) client.BaseAddress = new Uri(address.Replace("://+", "://localhost").Replace("://*", "://localhost"));
    // AuthKeyService is the same singleton behind IAuthKeyService, so the key sent here is the one
    // the API checks.
    client.DefaultRequestHeaders.Authorization = new("Bearer", sp.GetRequiredService<AuthKeyService>().Key);
});
builder.Services.AddHttpContextAccessor();

// API authentication: Bearer keys checked by IAuthKeyService, and "SupervisorPolicy" built from
// Supervisor:Authentication.
builder.Services.AddAuthentication("Supervisor")
    .AddScheme<SupervisorAuthenticationSchemeOptions, SupervisorAuthenticationHandler>("Supervisor", null);
builder.Services.AddAuthorization();
// The policy is built once, when AuthorizationOptions is first created, from the Supervisor
// options at that moment, so later changes to the Authentication section do not rebuild it.
builder.Services.AddOptions<AuthorizationOptions>().Configure<IOptions<SupervisorConfiguration>>((options, config) =>
    options.AddPolicy("SupervisorPolicy", policy =>
    {
        var authentication = config.Value.Authentication;
        if (!authentication.Enabled)
        {
            // With authentication disabled the policy passes every request, anonymous ones
            // included.
            policy.RequireAssertion(_ => true);
            return;
        }

        // When authentication is enabled, SupervisorAuthorizationHandler decides this requirement,
        // with both flags copied from configuration.
        policy.AddRequirements(new SupervisorAuthorizationRequirement
        {
            AllowGetWithoutAuth = authentication.AllowGetWithoutAuth,
            AllowLocalhostWithoutAuth = authentication.AllowLocalhostWithoutAuth
        });
    }));
// A singleton fits here because the handler reads the request through IHttpContextAccessor rather
// than holding per-request state.
builder.Services.AddSingleton<IAuthorizationHandler, SupervisorAuthorizationHandler>();
builder.Services.AddSingleton<AuthKeyService>();
// Forwarding to the concrete registration keeps one AuthKeyService instance for the HTTP client
// setup, start-up and all IAuthKeyService consumers.
builder.Services.AddSingleton<IAuthKeyService>(sp => sp.GetRequiredService<AuthKeyService>());

builder.Services.AddSingleton<EclipseClassicDetector>();
builder.Services.AddSingleton<ILogSourceCatalog, LogSourceCatalog>();

// Workload supervision.
builder.Services.AddHttpClient("HealthCheck");
builder.Services.AddSingleton<IWorkloadDefaultsService, WorkloadDefaultsService>();
builder.Services.AddSingleton<IWorkloadDefinitionService, WorkloadDefinitionService>();
builder.Services.AddSingleton<IWorkloadRegistry, WorkloadRegistry>();
builder.Services.AddSingleton<WorkloadStateNotificationService>();
builder.Services.AddSingleton<IWorkloadStateNotificationService>(sp => sp.GetRequiredService<WorkloadStateNotificationService>());
builder.Services.AddSingleton<IWorkloadEventBroadcaster>(sp => sp.GetRequiredService<WorkloadStateNotificationService>());
builder.Services.AddSingleton<IProcessManager, ProcessManager>();
builder.Services.AddSingleton<ITelemetryService, TelemetryService>();
builder.Services.AddSingleton<IRecoveryPauseService, RecoveryPauseService>();
builder.Services.AddSingleton<IUserActionRequiredTracker, UserActionRequiredTracker>();
builder.Services.AddSingleton<IRavenDbVersionChecker, RavenDbVersionChecker>();
builder.Services.AddSingleton<IExternalVersionDetector, ExternalVersionDetector>();
builder.Services.AddSingleton<SupervisorService>();
builder.Services.AddSingleton<ISupervisorService>(sp => sp.GetRequiredService<SupervisorService>());
// The hosted-service registration resolves the same SupervisorService singleton, so the background
// loop and ISupervisorService callers share one instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<SupervisorService>());

// Workload updates.
builder.Services.AddHttpClient("Download");
builder.Services.AddSingleton<IPortalApiClient, PortalApiClient>();
builder.Services.AddSingleton<INuGetClient, NuGetClient>();
builder.Services.AddSingleton<IVersionedInstallationManager, VersionedInstallationManager>();
builder.Services.AddSingleton<IWorkloadCompatibilityService, WorkloadCompatibilityService>();
// The cast requires IWorkloadRegistry to be registered as WorkloadRegistry, or resolving this
// throws InvalidCastException; the repository is then the same object as the registry.
builder.Services.AddSingleton<IWorkloadStateRepository>(sp => (WorkloadRegistry)sp.GetRequiredService<IWorkloadRegistry>());
builder.Services.AddSingleton<IActivityLogService, ActivityLogService>();
builder.Services.AddSingleton<IUpdateAvailabilityState, UpdateAvailabilityState>();
builder.Services.AddSingleton<IWorkloadUpdateService, WorkloadUpdateService>();
builder.Services.AddHostedService<UpdateCheckService>();
builder.Services.AddSingleton<IAdditionalWorkloadService, AdditionalWorkloadService>();

// Setup wizard and licensing.
builder.Services.AddSingleton<ILicenseService, LicenseService>();
builder.Services.AddSingleton<ISetupService, SetupService>();
builder.Services.AddSingleton<WindowsServiceDetector>();
builder.Services.AddSingleton<ISetupInstallationService, SetupInstallationService>();
builder.Services.AddSingleton<IClassicInstallerService, ClassicInstallerService>();
builder.Services.AddSingleton<IServerPreferencesSeeder, ServerPreferencesSeeder>();
builder.Services.AddSingleton<IRavenDbLicenseActivator, RavenDbLicenseActivator>();

// Migrating existing Pro services.
builder.Services.AddSingleton<WindowsServiceManager>();
builder.Services.AddSingleton<IDataMigrationService, DataMigrationService>();
builder.Services.AddSingleton<IServiceTransitionManager, ServiceTransitionOrchestrator>();

// Backup.
builder.Services.AddSingleton<IServerConfigReader, ServerConfigReader>();
builder.Services.AddSingleton<IBackupService, BackupService>();
builder.Services.AddSingleton<IDraderexBackupCredentialCache, DraderexBackupCredentialCache>();
builder.Services.AddSingleton<IRavenDbBackupManager, RavenDbBackupManager>();
builder.Services.AddSingleton<IClassicBackupManager, ClassicBackupManager>();
builder.Services.AddSingleton<ICloudUploadManager, CloudUploadManager>();
builder.Services.AddSingleton<IBackupRetentionManager, BackupRetentionManager>();
builder.Services.AddSingleton<BackupSchedulerService>();
// Because the scheduler is also registered as itself, code that resolves BackupSchedulerService
// reaches the running instance, e.g. to call TriggerNowAsync.
builder.Services.AddHostedService(sp => sp.GetRequiredService<BackupSchedulerService>());

// Diagnostics (workload events recorded from the start), live log tail, portal status reports,
// and Raygun error reports when the build's telemetry.config carries a key.
builder.Services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
builder.Services.AddSingleton<LogTailSessionManager>();
builder.Services.AddSingleton<PortalReportingService>();
builder.Services.AddSingleton<IPortalReportingService>(sp => sp.GetRequiredService<PortalReportingService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<PortalReportingService>());
builder.Services.AddSingleton<ITelemetryConfigurationService, TelemetryConfigurationService>();
// Raygun counts as on only when the telemetry service returns a non-empty API key; the flag is
// computed once, on first resolution.
builder.Services.AddSingleton(sp => new RaygunConfiguration
{
    IsEnabled = !string.IsNullOrEmpty(sp.GetRequiredService<ITelemetryConfigurationService>().GetRaygunApiKey())
});

// Supervisor API: settings saved at run time, and demo mode only when it is on.
builder.Services.AddSingleton<IConfigurationPersistenceService, ConfigurationPersistenceService>();
// Demo mode is read once while services are registered, so changing it later in the overrides file
// takes effect only after a restart.
if (builder.Configuration.GetValue<bool>("Supervisor:Demo:Enabled"))
{
    builder.Services.AddSingleton<DemoModeService>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<DemoModeService>());
}

var app = builder.Build();

// Makes the API key file at start, so a local user can read it before the first call.
app.Services.GetRequiredService<IAuthKeyService>();
// Records workload events from the first start on.
app.Services.GetRequiredService<IDiagnosticsService>();
// Errors (Error and Fatal) also go to the NLog target "raygun", only while Raygun is on.
if (app.Services.GetRequiredService<RaygunConfiguration>().IsEnabled)
{
    // The ! asserts that NLog already has a loaded configuration; the target and rule are added to
    // it, and it is assigned back so NLog applies them.
    var logging = NLog.LogManager.Configuration!;
    logging.AddTarget(new NLog.Raygun.RaygunTarget
    {
        Name = "raygun",
        ApiKey = app.Services.GetRequiredService<ITelemetryConfigurationService>().GetRaygunApiKey()
    });
    // Only Error and Fatal events reach Raygun; the existing rules for other levels stay as they
    // are.
    logging.AddRule(NLog.LogLevel.Error, NLog.LogLevel.Fatal, "raygun");
    NLog.LogManager.Configuration = logging;
}

// Authentication runs before authorization so that the policy sees the identity the Supervisor
// scheme produced; antiforgery comes after both.
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapControllers();
app.MapHub<LogViewerHub>("/hubs/logs");
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

// Blocks until the host shuts down, which also stops the hosted services.
app.Run();
