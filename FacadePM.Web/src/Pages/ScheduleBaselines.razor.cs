/*
 * Code-behind for a Blazor page that lists schedule baselines, captures new ones, archives them
 * and manages per-slot baseline assignments for one project. The query parameter seeds the
 * selected project. Each capture, archive, assign and unassign handler calls a service and, on
 * success, reloads through LoadAsync, so the project list, baselines, assignment rows, picker and
 * history match what is stored. Form state for each slot lives in four dictionaries keyed by
 * assignment type, which LoadAssignmentsAsync seeds without overwriting. Assign and unassign need
 * their slot's confirmation flag set, and they pass the signed-in user, read from the
 * authentication claims, as the actor.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleBaselines
{
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }
    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;
    [Inject]
    private ScheduleBaselineAssignmentService AssignmentService { get; set; } = default!;
    [Inject]
    private ScheduleBaselineService BaselineService { get; set; } = default!;

    private List<ScheduleBaseline> baselines = [];
    private List<Project> projects = [];
    private List<ScheduleBaselineAssignmentRow> assignmentRows = [];
    private List<ScheduleBaselinePickerRow> baselinePickerRows = [];
    private List<ScheduleBaselineAssignmentHistoryRow> assignmentHistoryRows = [];
    /// <summary>
    /// These per-slot dictionaries are filled only by TryAdd during loading and by the change
    /// handlers, so values typed before a reload survive it, and entries are never removed when the
    /// project changes.
    /// </summary>
    private readonly Dictionary<ScheduleBaselineAssignmentType, int> selectedBaselineIds = [];
    private readonly Dictionary<ScheduleBaselineAssignmentType, string?> assignmentReasons = [];
    private readonly Dictionary<ScheduleBaselineAssignmentType, bool> assignmentConfirmations = [];
    private readonly Dictionary<ScheduleBaselineAssignmentType, bool> unassignConfirmations = [];
    private ScheduleBaselineCaptureRequest captureForm = new();
    private ScheduleBaselineSummary? selectedSummary;
    private string? searchText;
    private string? baselinePickerSearch;
    /// <summary>
    /// An empty string means no slot filter, because Enum.TryParse fails on it and the history
    /// query then receives null.
    /// </summary>
    private string historySlotFilter = string.Empty;
    /// <summary>
    /// Zero or less means no project is selected: baselines are listed across all projects and
    /// every assignment list is emptied.
    /// </summary>
    private int projectId;
    private bool showArchived;
    private string? errorMessage;
    private string? successMessage;

    protected override async Task OnInitializedAsync()
    {
        // The pattern excludes both null and non-positive values, so a query such as projectId=0
        // leaves the selection at its default.
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
            captureForm.ProjectId = ProjectId.Value;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Only the error is cleared here, so a success message set just before a reload stays
        // visible.
        errorMessage = null;
        await LoadProjectsAsync();
        baselines = (await BaselineService.ListAsync(new ScheduleBaselineFilter
        {
            ProjectId = projectId <= 0 ? null : projectId,
            SearchText = searchText,
            IncludeArchived = showArchived
        })).ToList();
        await LoadAssignmentsAsync();
    }

    private async Task LoadAssignmentsAsync()
    {
        if (projectId <= 0)
        {
            assignmentRows = [];
            baselinePickerRows = [];
            assignmentHistoryRows = [];
            return;
        }

        assignmentRows = (await AssignmentService.GetAssignmentsAsync(projectId)).ToList();
        baselinePickerRows = (await AssignmentService.SearchBaselinesAsync(projectId, baselinePickerSearch)).ToList();
        ScheduleBaselineAssignmentType? slotFilter = Enum.TryParse(
            historySlotFilter,
            out ScheduleBaselineAssignmentType parsedSlot) ? parsedSlot : null;
        assignmentHistoryRows = (await AssignmentService.GetHistoryAsync(projectId, slotFilter)).ToList();

        foreach (ScheduleBaselineAssignmentRow assignment in assignmentRows)
        {
            // TryAdd leaves existing keys alone, so a pending selection, reason or confirmation is
            // kept, while a newly seen slot starts at 0, null and false.
            selectedBaselineIds.TryAdd(assignment.AssignmentType, 0);
            assignmentReasons.TryAdd(assignment.AssignmentType, null);
            assignmentConfirmations.TryAdd(assignment.AssignmentType, false);
            unassignConfirmations.TryAdd(assignment.AssignmentType, false);
        }
    }

    private async Task LoadProjectsAsync()
    {
        // A short-lived context from the factory is created for this single query and disposed
        // when the method returns.
        await using FacadePmDbContext db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task CaptureAsync()
    {
        errorMessage = null;
        successMessage = null;
        try
        {
            ScheduleBaseline baseline = await BaselineService.CaptureAsync(captureForm);
            successMessage = "Schedule baseline captured.";
            // Capturing switches the page to the captured baseline's project, even if none or a
            // different one was selected.
            projectId = baseline.ProjectId;
            // Replacing the request clears the entered fields but carries over the project and the
            // CapturedBy value for the next capture.
            captureForm = new ScheduleBaselineCaptureRequest
            {
                ProjectId = baseline.ProjectId,
                CapturedBy = captureForm.CapturedBy
            };
            await LoadAsync();
            // The summary is fetched after the reload, so the new baseline is shown in detail next
            // to the refreshed list.
            selectedSummary = await BaselineService.GetSummaryAsync(baseline.Id);
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
        catch (DbUpdateException ex)
        {
            // GetBaseException returns the innermost exception, whose message usually carries the
            // database's own error text.
            errorMessage = "The baseline could not be saved: " + ex.GetBaseException().Message;
        }
    }

    private async Task ViewAsync(int id)
    {
        selectedSummary = await BaselineService.GetSummaryAsync(id);
        if (selectedSummary is null)
        {
            errorMessage = "Schedule baseline was not found.";
        }
    }

    private async Task ArchiveAsync(int id)
    {
        try
        {
            await BaselineService.ArchiveAsync(id);
            // The detail view is cleared because it may show the baseline that was just archived.
            selectedSummary = null;
            successMessage = "Schedule baseline archived.";
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    private string SelectedPickerValue(ScheduleBaselineAssignmentType type)
    {
        // A slot with no entry yields 0, so the picker value is "0" until a baseline is chosen.
        return selectedBaselineIds.GetValueOrDefault(type).ToString();
    }

    private void PickerChanged(ScheduleBaselineAssignmentType type, ChangeEventArgs args)
    {
        // An empty or non-numeric picker value maps to 0, which AssignAsync treats as no
        // selection.
        selectedBaselineIds[type] = int.TryParse(args.Value?.ToString(), out int parsed) ? parsed : 0;
    }

    private void ReasonChanged(ScheduleBaselineAssignmentType type, ChangeEventArgs args)
    {
        // Once edited, a reason is never null: a missing value becomes an empty string.
        assignmentReasons[type] = args.Value?.ToString() ?? string.Empty;
    }

    private void AssignmentConfirmationChanged(
        ScheduleBaselineAssignmentType type,
        ChangeEventArgs args)
    {
        // Only a value that parses as a boolean and is true sets the flag, so "true" or "True"
        // gives true and null or any other text gives false.
        assignmentConfirmations[type] = bool.TryParse(args.Value?.ToString(), out bool parsed) && parsed;
    }

    private void UnassignConfirmationChanged(
        ScheduleBaselineAssignmentType type,
        ChangeEventArgs args)
    {
        unassignConfirmations[type] = bool.TryParse(args.Value?.ToString(), out bool parsed) && parsed;
    }

    private async Task AssignAsync(ScheduleBaselineAssignmentType type)
    {
        errorMessage = null;
        successMessage = null;
        // The confirmation is checked before the selection, so an unconfirmed form reports the
        // confirmation message even when no baseline is picked.
        if (!assignmentConfirmations.GetValueOrDefault(type))
        {
            errorMessage = "Confirm the baseline assignment change before saving.";
            return;
        }

        if (selectedBaselineIds.GetValueOrDefault(type) <= 0)
        {
            errorMessage = "Select an active baseline to assign.";
            return;
        }

        try
        {
            await AssignmentService.AssignAsync(new ScheduleBaselineAssignmentRequest(
                projectId,
                type,
                selectedBaselineIds[type],
                assignmentReasons.GetValueOrDefault(type),
                await CurrentActorAsync()));
            successMessage = ScheduleBaselineAssignmentService.SlotLabel(type) + " updated.";
            // After success the confirmation and selection are reset, so a second assignment needs
            // a fresh choice, while the typed reason stays in place.
            assignmentConfirmations[type] = false;
            selectedBaselineIds[type] = 0;
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task UnassignAsync(ScheduleBaselineAssignmentType type)
    {
        errorMessage = null;
        successMessage = null;
        if (!unassignConfirmations.GetValueOrDefault(type))
        {
            errorMessage = "Confirm the baseline unassignment before saving.";
            return;
        }

        try
        {
            // Unassignment reuses the same per-slot reason text that the assign form edits.
            await AssignmentService.UnassignAsync(new ScheduleBaselineUnassignmentRequest(
                projectId,
                type,
                assignmentReasons.GetValueOrDefault(type),
                await CurrentActorAsync()));
            successMessage = ScheduleBaselineAssignmentService.SlotLabel(type) + " unassigned.";
            // Only the unassign confirmation is reset, leaving the slot's picker selection and
            // reason unchanged.
            unassignConfirmations[type] = false;
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task<ScheduleBaselineAssignmentActor> CurrentActorAsync()
    {
        AuthenticationState state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        ClaimsPrincipal principal = state.User;
        // A missing or non-numeric NameIdentifier claim gives a null user id, and every Role claim
        // value is collected into the role list.
        int? userId = int.TryParse(
            principal.FindFirstValue(ClaimTypes.NameIdentifier),
            out int parsed) ? parsed : null;
        string[] roles = principal.Claims
            .Where(claim => claim.Type == ClaimTypes.Role)
            .Select(claim => claim.Value)
            .ToArray();
        return new ScheduleBaselineAssignmentActor(userId, principal.Identity?.Name, roles);
    }

    private async Task ResetFiltersAsync()
    {
        searchText = null;
        // Both the field and the query-bound parameter are cleared, so the page stops filtering by
        // project.
        projectId = 0;
        ProjectId = null;
        showArchived = false;
        selectedSummary = null;
        baselinePickerSearch = null;
        historySlotFilter = string.Empty;
        await LoadAsync();
    }

    private static string LocationText(ScheduleBaselineActivitySnapshot snapshot)
    {
        // Blank parts are dropped before joining, so "Tower A", null and "North" become "Tower A /
        // North", and all-blank parts give an empty string.
        IEnumerable<string?> parts =
        [
            snapshot.BuildingName,
            snapshot.ElevationName,
            snapshot.ZoneName
        ];
        return string.Join(
            " / ",
            parts.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private static string DateText(DateOnly? date)
    {
        return date?.ToString() ?? "Not recorded";
    }

    private static string DateText(DateTime? date)
    {
        // ToLocalTime converts using the time zone of the process running this code, and a missing
        // value shows "Not recorded".
        return date?.ToLocalTime().ToString() ?? "Not recorded";
    }

    private static string Percent(decimal? value)
    {
        // The 0.## format drops trailing zeros, so 12.5 shows "12.5%" and 40 shows "40%".
        return value is null ? "n/a" : $"{value:0.##}%";
    }

    private static string VarianceText(int? variance)
    {
        // Positive values get an explicit plus sign while negatives already carry a minus, so 3
        // gives "+3d", -2 gives "-2d", 0 gives "0d" and null gives "n/a".
        return variance is null
            ? "n/a"
            : variance.Value > 0 ? $"+{variance.Value}d" :
                variance.Value < 0 ? $"{variance.Value}d" : "0d";
    }
}
