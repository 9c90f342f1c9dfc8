/*
 * Runs the update check schedule loop as a hosted background service for the host's lifetime and
 * ties host shutdown to both update coordinators. When the stopping token fires, any installation
 * in progress is cancelled. When the host stops, the check coordinator is stopped before the base
 * shutdown ends the loop.
 */
using FacadePM.Application.Updates;
using Microsoft.Extensions.Hosting;

namespace FacadePM.Web.Services;

public sealed class UpdateCheckHostedService : BackgroundService
{
    private readonly UpdateCheckScheduleLoop scheduleLoop;
    private readonly IUpdateCheckCoordinator coordinator;
    private readonly IUpdateInstallationCoordinator installationCoordinator;
    private readonly ILogger<UpdateCheckHostedService> logger;

    public UpdateCheckHostedService(
        UpdateCheckScheduleLoop scheduleLoop,
        IUpdateCheckCoordinator coordinator,
        IUpdateInstallationCoordinator installationCoordinator,
        ILogger<UpdateCheckHostedService> logger)
    {
        this.scheduleLoop = scheduleLoop;
        this.coordinator = coordinator;
        this.installationCoordinator = installationCoordinator;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The registration is disposed when ExecuteAsync returns, so Cancel runs only if stopping
        // begins while the loop is still running.
        using var registration = stoppingToken.Register(installationCoordinator.Cancel);

        logger.LogInformation("Update check background service starting.");
        await scheduleLoop.RunAsync(stoppingToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The check coordinator stops first. base.StopAsync then signals stoppingToken, which runs
        // the registered Cancel and ends RunAsync.
        await coordinator.StopAsync(cancellationToken);
        await base.StopAsync(cancellationToken);
    }
}
