namespace FacadePM.Application.Updates;

/// <summary>
/// Runs update checks one at a time and publishes the shared state. StateChanged may fire on any
/// thread.
/// </summary>
public interface IUpdateCheckCoordinator
{
    event Action? StateChanged;

    UpdateCheckCoordinatorState State { get; }

    /// <summary>Loads the persisted check times once; later calls do nothing.</summary>
    Task InitializeAsync();

    Task<UpdateCheckOutcome> CheckAsync(UpdateCheckTrigger trigger);

    /// <summary>Publishes the schedule loop's next due time.</summary>
    void SetNextScheduledCheck(DateTime? utc);

    /// <summary>Ends a running check as Cancelled and refuses new ones.</summary>
    Task StopAsync(CancellationToken cancellationToken);
}
