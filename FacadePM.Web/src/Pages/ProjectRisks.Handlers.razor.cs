/*
 * Code-behind for a Blazor page that lists, filters, creates, edits and archives project risks,
 * and records treatment actions and reviews against them. Initialisation loads the open projects,
 * checks the risk feature licence and, only when licensed, loads the filtered risk list and
 * summary through the risk service. Choosing a project reloads its WBS nodes and schedule
 * activities, which feed the activity picker, the WBS labels and linked exposure dates. Every
 * write checks the licence again, calls the service, then reloads the list and re-selects the
 * risk. A client-side workspace script is mounted after the first render and unmounted on disposal
 * only if that mount succeeded.
 */
using FacadePM.Application.Admin;
using FacadePM.Application.Risk;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

public partial class ProjectRisks : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only to mount and unmount the client-side workspace script for the element id passed
    /// below.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject] private ApplicationLicenceService LicenceService { get; set; } = default!;
    [Inject] private ProjectRiskService RiskService { get; set; } = default!;

    /// <summary>
    /// The risk shown in the detail pane. Edits work on a separate copy in form, so cancelling can
    /// rebuild form from this instance.
    /// </summary>
    private ProjectRisk? selected;

    /// <summary>
    /// Toolbar filters. Status and category stay as text and are parsed only in LoadAsync, so an
    /// empty or unparseable value means no filter on that field.
    /// </summary>
    private string? searchText;
    private string? statusText;
    private string? categoryText;
    private string? errorMessage;
    private string? successMessage;
    private string? licenceMessage;
    /// <summary>
    /// A value of zero or less means no project is selected: the list is empty and the summary
    /// covers all projects.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Zero or less sends no residual score threshold to the service.
    /// </summary>
    private int minimumScore;
    private bool overdueOnly;
    private bool showArchived;
    private bool editing;
    /// <summary>
    /// Blocks a second SaveAsync while one is still awaiting, for example after a double click.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Holds the result of the last licence check; LicensedAsync refreshes it before each write.
    /// </summary>
    private bool licenceEnabled;
    private bool activityPickerOpen;
    /// <summary>
    /// Set only after the mount call returns, so DisposeAsync skips the unmount if mounting never
    /// happened or threw.
    /// </summary>
    private bool mounted;

    protected override async Task OnInitializedAsync()
    {
        // Any exception in these steps lands in errorMessage and skips the rest; for example, if
        // LoadAsync throws, reviewer is not set.
        try
        {
            // Lookups load before the licence check, so the project list fills even when the
            // feature is disabled.
            await LoadLookupsAsync();
            var featureAccess = await LicenceService.EvaluateFeatureAsync("Risk.Management");
            licenceEnabled = featureAccess.IsEnabled;
            licenceMessage = featureAccess.Reason;

            if (licenceEnabled)
                await LoadAsync();

            // Sets the default reviewer name that AddReviewAsync sends with a review.
            reviewer = await ActorAsync();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // firstRender is true once per component instance, so the script is mounted only once
        // rather than after every re-render.
        if (!firstRender) return;
        await JS.InvokeVoidAsync("facadePmRiskWorkspace.mount", "facadepm-risk-workspace");
        mounted = true;
    }

    private async Task LoadLookupsAsync()
    {
        // Each load opens and disposes its own short-lived context, and reads without tracking
        // because nothing here is saved.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.AsNoTracking()
            .Where(x => !x.IsArchived).OrderBy(x => x.ProjectNumber).ToListAsync();
    }

    private async Task LoadProjectLookupsAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        // WBS nodes come in SortOrder and are used only to build the activity WBS labels.
        wbsNodes = await db.ProjectWbsNodes.AsNoTracking()
            .Where(x => x.ProjectId == id && !x.IsArchived)
            .OrderBy(x => x.SortOrder).ToListAsync();

        activities = await db.FacadeActivities.AsNoTracking()
            .Where(x => x.ProjectId == id && !x.IsArchived)
            .OrderBy(x => x.ActivityCode).ToListAsync();
    }

    private async Task LoadAsync()
    {
        if (!licenceEnabled)
            return;

        errorMessage = null;
        // TryParse fails on null or empty text, which turns the status filter into null.
        var parsedStatus = Enum.TryParse<RiskStatus>(statusText, out var status) ? (RiskStatus?)status : null;
        var parsedCategory = Enum.TryParse<RiskCategory>(categoryText, out var category) ? (RiskCategory?)category : null;

        // With no project selected, the list is set empty without calling the service.
        risks = projectId <= 0
            ? []
            : await RiskService.ListAsync(new ProjectRiskFilter
            {
                ProjectId = projectId,
                SearchText = searchText,
                Status = parsedStatus,
                Category = parsedCategory,
                MinimumResidualScore = minimumScore <= 0 ? null : minimumScore,
                IncludeArchived = showArchived,
                OverdueReviewsOnly = overdueOnly,
                ActiveExposureOnly = exposureFilter == "active",
                ExpiredExposureOnly = exposureFilter == "expired",
                UpcomingExposureDays = exposureFilter == "upcoming" ? 14 : null
            });

        summary = await RiskService.GetSummaryAsync(projectId <= 0 ? null : projectId);
    }

    private async Task ProjectFilterChangedAsync()
    {
        // The selected risk and any open edit may belong to the previous project, so both are
        // dropped.
        selected = null;
        editing = false;
        activeTab = "details";
        activityPickerOpen = false;
        // Lists are emptied first, so choosing no project leaves no activities from the previous
        // one.
        wbsNodes = [];
        activities = [];

        if (projectId > 0)
            await LoadProjectLookupsAsync(projectId);

        await LoadAsync();
    }

    private async Task StartCreateAsync()
    {
        ClearMessages();
        if (!licenceEnabled)
        {
            // Shows the licence reason instead of opening an empty form.
            errorMessage = licenceMessage;
            return;
        }

        if (projectId <= 0)
        {
            errorMessage = "Select a project in the toolbar before creating a risk.";
            return;
        }

        selected = null;
        form = NewRisk();
        form.ProjectId = projectId;
        // The service supplies the next risk number before the form opens.
        form.RiskNumber = await RiskService.GetNextRiskNumberAsync(projectId);
        editing = true;
        activeTab = "details";
        detailSection = "definition";
        activityPickerOpen = false;
        await LoadProjectLookupsAsync(projectId);
    }

    private async Task SaveAsync()
    {
        if (saving)
            return;

        try
        {
            saving = true;
            ClearMessages();
            // Returning here still runs the finally block, which clears saving.
            if (!await LicensedAsync()) return;
            // The toolbar project always overrides the form, so the risk is saved to the current
            // project.
            form.ProjectId = projectId;
            var actor = await ActorAsync();
            // An Id above zero updates the existing risk; any other Id creates a new one.
            var wasUpdate = form.Id > 0;
            var saved = wasUpdate
                ? await RiskService.UpdateAsync(form, actor)
                : await RiskService.CreateAsync(form, actor);

            // The list is reloaded first. SelectAsync then fetches the saved risk again and resets
            // form, actionForm and the review fields from it.
            await LoadAsync();
            await SelectAsync(saved.Id);
            editing = false;
            activeTab = "details";
            successMessage = $"{saved.RiskNumber} was {(wasUpdate ? "updated" : "created")} successfully.";
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            // Replaces the default hint that ClearMessages sets; the next ClearMessages call
            // restores it.
            saveHint = "Review the highlighted validation message and try again.";
        }
        finally
        {
            saving = false;
        }
    }

    private async Task EditAsync(int id)
    {
        // Fetches a fresh copy. If the risk no longer exists, the method returns with selected
        // null and editing unchanged.
        selected = await RiskService.GetAsync(id);
        if (selected is null) return;
        form = Clone(selected);
        // Switches the toolbar project to the risk's project, so lookups and the later save target
        // it. The risk list itself is not reloaded here.
        projectId = form.ProjectId;
        editing = true;
        activeTab = "details";
        detailSection = "definition";
        await LoadProjectLookupsAsync(projectId);
    }

    private Task EditSelectedAsync() => selected is null ? Task.CompletedTask : EditAsync(selected.Id);

    private async Task SelectAsync(int id)
    {
        selected = await RiskService.GetAsync(id);
        editing = false;
        activeTab = "details";
        activityPickerOpen = false;
        if (selected is null)
            return;

        form = Clone(selected);
        // Prepares the next action. The number is the existing count plus one, padded to at least
        // three digits: 4 existing actions give "A005", and 999 give "A1000".
        actionForm = new RiskTreatmentAction
        {
            ProjectRiskId = selected.Id,
            ProjectId = selected.ProjectId,
            ActionNumber = $"A{selected.TreatmentActions.Count + 1:000}"
        };
        // The review inputs start from the current status and residual probability and impact.
        reviewStatus = selected.Status;
        reviewProbability = selected.ResidualProbability;
        reviewImpact = selected.ResidualImpact;
    }

    private Task ArchiveSelectedAsync() => selected is null ? Task.CompletedTask : ArchiveAsync(selected.Id);

    private async Task ArchiveAsync(int id)
    {
        try
        {
            if (!await LicensedAsync()) return;
            await RiskService.ArchiveAsync(id, await ActorAsync());
            // The archived risk is deselected before the list is reloaded.
            selected = null;
            editing = false;
            await LoadAsync();
            successMessage = "Risk archived.";
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task AddActionAsync()
    {
        if (selected is null) return;
        try
        {
            if (!await LicensedAsync()) return;
            // Re-points the action at the current selection in case it changed after actionForm
            // was prepared.
            actionForm.ProjectRiskId = selected.Id;
            await RiskService.AddActionAsync(actionForm, await ActorAsync());
            // Re-selecting reloads the actions and prepares the next action number. The tab is set
            // afterwards because SelectAsync resets it to details.
            await SelectAsync(selected.Id);
            activeTab = "actions";
            await LoadAsync();
            successMessage = "Treatment action added.";
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task AddReviewAsync()
    {
        if (selected is null)
            return;

        try
        {
            if (!await LicensedAsync()) return;
            // Records the review with the reviewer name and the edited status, probability, impact
            // and note.
            await RiskService.AddReviewAsync(new RiskReviewRequest(
                selected.Id,
                reviewer,
                reviewStatus,
                reviewProbability,
                reviewImpact,
                reviewNote));
            await SelectAsync(selected.Id);
            activeTab = "reviews";
            await LoadAsync();
            // The note is cleared only after the review succeeds; on failure the typed note is
            // kept.
            reviewNote = "";
            successMessage = "Risk review recorded.";
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task ResetFiltersAsync()
    {
        // The selected project is kept; only list filters are reset.
        searchText = statusText = categoryText = null;
        exposureFilter = "";
        minimumScore = 0;
        overdueOnly = showArchived = false;
        await LoadAsync();
    }

    private async Task ApplyMetricAsync(int? score)
    {
        // A null score clears the threshold. The overdue toggle is switched off, so the metric
        // filter applies on its own.
        minimumScore = score ?? 0;
        overdueOnly = false;
        await LoadAsync();
    }

    private async Task ToggleOverdueAsync()
    {
        overdueOnly = !overdueOnly;
        await LoadAsync();
    }

    private Task CancelEditAsync()
    {
        editing = false;
        activityPickerOpen = false;
        // With no selection, the form falls back to a blank new risk.
        form = selected is null ? NewRisk() : Clone(selected);
        return Task.CompletedTask;
    }

    private void SetMainTab(string tab)
    {
        // Tabs are locked while editing, so the form stays on the details tab.
        if (!editing)
            activeTab = tab;
    }

    private void OpenActivityPicker()
    {
        activityPickerOpen = true;
        activitySearch = "";
    }

    private void CloseActivityPicker() => activityPickerOpen = false;

    private void ActivitySearchChanged(ChangeEventArgs e) => activitySearch = e.Value?.ToString() ?? "";

    /// <summary>
    /// Uses the same two-character trimmed minimum as FilteredActivities, so the hint matches what
    /// the picker shows.
    /// </summary>
    private string ActivityPickerHint => string.IsNullOrWhiteSpace(activitySearch) || activitySearch.Trim().Length < 2
        ? "Enter at least 2 characters to search."
        : $"Showing up to 60 matches from {activities.Count} project activities.";

    private void SelectActivity(FacadeActivity activity)
    {
        form.FacadeActivityId = activity.Id;
        form.WbsNodeId = activity.WbsNodeId;
        if (form.ExposureDateSource == RiskExposureDateSource.LinkedActivity)
            ApplyLinkedActivityExposure();
        activityPickerOpen = false;
        activitySearch = "";
    }

    private void ClearActivity()
    {
        form.FacadeActivityId = null;
        form.WbsNodeId = null;
        activityPickerOpen = false;
        activitySearch = "";
    }

    /// <summary>
    /// Matches the trimmed text against activity code, name or WBS label, ignoring case. Results
    /// keep activity-code order and stop at 60; fewer than two characters give none.
    /// </summary>
    private IEnumerable<FacadeActivity> FilteredActivities =>
        string.IsNullOrWhiteSpace(activitySearch) || activitySearch.Trim().Length < 2
            ? []
            : activities
                .Where(ActivityMatches)
                .Take(60);

    private bool ActivityMatches(FacadeActivity x)
    {
        // Repeats the length check, so the method also returns false when called outside
        // FilteredActivities with a short search.
        if (string.IsNullOrWhiteSpace(activitySearch) || activitySearch.Trim().Length < 2) return false;
        var value = activitySearch.Trim();
        return x.ActivityCode.Contains(value, StringComparison.OrdinalIgnoreCase) ||
               x.Name.Contains(value, StringComparison.OrdinalIgnoreCase) ||
               ActivityWbsLabel(x).Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The fallbacks read as placeholder text when no activity is linked or the linked one is not
    /// in the loaded list.
    /// </summary>
    private string SelectedActivityCode => activities.FirstOrDefault(x => x.Id == form.FacadeActivityId)?.ActivityCode ?? "Select activity";
    private string SelectedActivityName => activities.FirstOrDefault(x => x.Id == form.FacadeActivityId)?.Name ?? "Search the selected project's schedule";
    private string SelectedActivityWbs => form.FacadeActivityId is null
        ? "No activity linked"
        : ActivityWbsLabel(activities.FirstOrDefault(x => x.Id == form.FacadeActivityId));

    private string ActivityWbsLabel(FacadeActivity? activity)
    {
        // The pattern covers both a null activity and an activity with no WBS node.
        if (activity?.WbsNodeId is not int nodeId) return "Unassigned activities";
        var node = wbsNodes.FirstOrDefault(x => x.Id == nodeId);
        // A node id with no match among the loaded, non-archived nodes shows "WBS unavailable"
        // instead of throwing.
        return node is null ? "WBS unavailable" : $"{node.Code} - {node.Name}";
    }

    private string SelectedProjectLabel => projects.FirstOrDefault(x => x.Id == projectId) is { } project
        ? $"{project.ProjectNumber} - {project.Name}"
        : "No project selected";

    /// <summary>
    /// Reads the risk's own navigation properties, not the loaded project lookups, so it works for
    /// any project's risks.
    /// </summary>
    private static string ActivityLabel(ProjectRisk risk) => risk.FacadeActivity is null
        ? "No activity"
        : $"{risk.FacadeActivity.ActivityCode} - {risk.FacadeActivity.Name}";

    private static string WbsLabel(ProjectRisk risk) => risk.WbsNode is null
        ? "Unassigned"
        : $"{risk.WbsNode.Code} - {risk.WbsNode.Name}";

    private void ClearMessages()
    {
        errorMessage = null;
        successMessage = null;
        // Resets the hint text that a failed save replaces.
        saveHint = "Required fields are validated when saved.";
    }

    /// <summary>
    /// Uses the server's local date for exposure status.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    private async Task ExposureFilterChangedAsync(ChangeEventArgs e)
    {
        exposureFilter = e.Value?.ToString() ?? "";
        await LoadAsync();
    }

    private Task ExposureSourceChanged()
    {
        // A linked-activity source copies the activity's planned dates. Open-ended keeps any start
        // date, or falls back to the identified date, and clears the finish date and reason.
        // Manual override leaves the dates as entered.
        if (form.ExposureDateSource == RiskExposureDateSource.LinkedActivity)
        {
            ApplyLinkedActivityExposure();
        }
        else if (form.ExposureDateSource == RiskExposureDateSource.OpenEnded)
        {
            form.ExposureStartDate ??= form.IdentifiedDate;
            form.ExposureFinishDate = null;
            form.ExposureOverrideReason = null;
        }

        return Task.CompletedTask;
    }

    private void ApplyLinkedActivityExposure()
    {
        // If no activity is linked, or the link is not in the loaded list, the dates are left
        // unchanged.
        var activity = activities.FirstOrDefault(x => x.Id == form.FacadeActivityId);
        if (activity is null)
            return;

        form.ExposureStartDate = activity.PlannedStartDate;
        form.ExposureFinishDate = activity.PlannedFinishDate;
        form.ExposureOverrideReason = null;
    }

    private static string ExposureWindowLabel(ProjectRisk risk)
    {
        if (risk.ExposureStartDate is null) return "No exposure dates";
        // Dates show as two-digit day, short month name and four-digit year. A missing finish date
        // reads "Open-ended".
        var start = risk.ExposureStartDate.Value.ToString("dd MMM yyyy");
        var finish = risk.ExposureFinishDate?.ToString("dd MMM yyyy") ?? "Open-ended";
        return $"{start} - {finish}";
    }

    private static string ExposureDurationLabel(ProjectRisk risk) =>
        risk.ExposureDurationDays is null ? "Open-ended" : $"{risk.ExposureDurationDays} calendar day(s)";

    private static string ExposureStatusClass(ProjectRisk risk)
    {
        // The service's status text is lowercased with spaces turned into hyphens, so a two-word
        // status gives a hyphenated CSS class.
        var status = ProjectRiskService.ExposureStatus(risk, Today);
        return status.ToLowerInvariant().Replace(" ", "-");
    }

    private static string ExposureSourceLabel(RiskExposureDateSource source) => source switch
    {
        RiskExposureDateSource.LinkedActivity => "Linked activity",
        RiskExposureDateSource.ManualOverride => "Manual override",
        RiskExposureDateSource.OpenEnded => "Open-ended",
        _ => source.ToString()
    };

    /// <summary>
    /// The licence is evaluated again before every change, so a licence that lapses while the page
    /// is open stops the write and shows its reason.
    /// </summary>
    private async Task<bool> LicensedAsync()
    {
        // Updates the cached flag and reason as well as the result, so the page banner reflects
        // the latest check.
        var access = await LicenceService.EvaluateFeatureAsync("Risk.Management");
        (licenceEnabled, licenceMessage) = (access.IsEnabled, access.Reason);
        if (!licenceEnabled) errorMessage = licenceMessage;
        return licenceEnabled;
    }

    private async Task<string> ActorAsync()
    {
        var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        // A user with no identity or no name is recorded as "Unknown user".
        return state.User.Identity?.Name ?? "Unknown user";
    }

    /// <summary>
    /// A closed risk or one with no review date is never overdue. A review due today is not overdue
    /// yet.
    /// </summary>
    private static bool IsOverdue(ProjectRisk risk) =>
        risk.Status != RiskStatus.Closed && risk.ReviewDueDate is { } due && due < DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Score bands: up to 5 is low, 6 to 11 medium, 12 to 19 high, 20 and above extreme.
    /// </summary>
    private static string ScoreClass(int score) => score switch
    {
        < 6 => "low",
        < 12 => "medium",
        < 20 => "high",
        _ => "extreme"
    };

    private static string StatusClass(RiskStatus status) => status.ToString().ToLowerInvariant();

    /// <summary>
    /// Defaults for a new risk: a review due 30 days out and linked-activity exposure, so picking
    /// an activity fills in its dates.
    /// </summary>
    private static ProjectRisk NewRisk() => new()
    {
        ExposureDateSource = RiskExposureDateSource.LinkedActivity,
        IdentifiedDate = DateOnly.FromDateTime(DateTime.Today),
        ReviewDueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(30)),
        InherentProbability = 3,
        InherentImpact = 3,
        ResidualProbability = 2,
        ResidualImpact = 2,
        TargetProbability = 1,
        TargetImpact = 2
    };

    /// <summary>
    /// Copies scalar and foreign-key fields only. Navigation properties such as TreatmentActions
    /// are not carried over, and edits to the copy leave selected untouched.
    /// </summary>
    private static ProjectRisk Clone(ProjectRisk x) => new()
    {
        Id = x.Id,
        ProjectId = x.ProjectId,
        WbsNodeId = x.WbsNodeId,
        FacadeActivityId = x.FacadeActivityId,
        RiskNumber = x.RiskNumber,
        Title = x.Title,
        Description = x.Description,
        Cause = x.Cause,
        Consequence = x.Consequence,
        Category = x.Category,
        Status = x.Status,
        TreatmentStrategy = x.TreatmentStrategy,
        InherentProbability = x.InherentProbability,
        InherentImpact = x.InherentImpact,
        ResidualProbability = x.ResidualProbability,
        ResidualImpact = x.ResidualImpact,
        TargetProbability = x.TargetProbability,
        TargetImpact = x.TargetImpact,
        RiskOwner = x.RiskOwner,
        AccountableManager = x.AccountableManager,
        IdentifiedDate = x.IdentifiedDate,
        ReviewDueDate = x.ReviewDueDate,
        ClosedDate = x.ClosedDate,
        ExposureDateSource = x.ExposureDateSource,
        ExposureStartDate = x.ExposureStartDate,
        ExposureFinishDate = x.ExposureFinishDate,
        ExposureOverrideReason = x.ExposureOverrideReason,
        TreatmentPlan = x.TreatmentPlan,
        ContingencyPlan = x.ContingencyPlan
    };

    public async ValueTask DisposeAsync()
    {
        // Skips the unmount call if the mount never completed.
        if (!mounted) return;
        // Any exception from the unmount call is discarded, so disposal always completes.
        try { await JS.InvokeVoidAsync("facadePmRiskWorkspace.unmount", "facadepm-risk-workspace"); }
        catch { }
    }
}
