/*
 * Drives a Blazor panel that shows an activity's resource data and, when the user may manage
 * resources, records resource demands and assigns named resources to them through
 * ActivityResourceAssignmentService. When ActivityId changes, the forms reset and the resource
 * picker reloads. Opening an editor resets the forms, reloads the picker and sets a flag so the
 * next render opens a drawer through JavaScript interop. The picker query depends on the active
 * editor: demand editing searches by text, type and kind, while assignment editing searches
 * against the selected requirement. Successful saves set a notice and raise RefreshRequested so
 * the parent can supply updated panel models.
 */
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleResourcePanel : ComponentBase
{
    [Parameter, EditorRequired] public int ProjectId { get; set; }
    [Parameter, EditorRequired] public int ActivityId { get; set; }
    [Parameter] public DateOnly PlannedStart { get; set; }
    [Parameter] public DateOnly PlannedFinish { get; set; }
    [Parameter] public ActivityResourcePanelModel? Panel { get; set; }
    [Parameter] public ActivityResourcePlanningPanelModel? Planning { get; set; }
    [Parameter] public ActivityResourceOperationsPanelModel? Operations { get; set; }
    [Parameter] public ActivityResourceLevellingPanelModel? Levelling { get; set; }
    [Parameter] public bool CanManageResources { get; set; }
    [Parameter] public bool CanViewLevelling { get; set; }
    [Parameter] public EventCallback RefreshRequested { get; set; }
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private ActivityResourceAssignmentService ResourceAssignmentService { get; set; } = default!;

    private readonly ResourceType[] resourceTypes = Enum.GetValues<ResourceType>();
    private readonly ResourceAssignmentStatus[] assignmentStatuses = Enum.GetValues<ResourceAssignmentStatus>();
    private ResourceView activeView = ResourceView.Assignments;
    private OperationsView operationsView = OperationsView.Capacity;
    private ResourceEditor editor = ResourceEditor.Requirement;
    /// <summary>
    /// Together these drive the drawer. drawerNeedsOpen is consumed by OnAfterRenderAsync. When
    /// assignAfterDemandSave is true, a successful demand save moves on to assigning against that
    /// new demand instead of closing.
    /// </summary>
    private bool editorVisible;
    private bool assignAfterDemandSave;
    private bool drawerNeedsOpen;
    /// <summary>
    /// Starts at 0, so an ActivityId of 0 on the first parameter set matches it and loads nothing.
    /// </summary>
    private int loadedActivityId;
    private List<string> errors = [];
    private List<ResourcePickerRow> pickerRows = [];
    private ActivityResourceRequirement requirement = new();
    private ResourceAllocation assignment = new();
    /// <summary>
    /// Requirement the assignment editor works against; 0 means none, which keeps the assignment
    /// picker empty.
    /// </summary>
    private int requirementId;
    private string? search;
    private string? typeFilter;
    private string? kindFilter;
    private string? panelNotice;

    /// <summary>
    /// The Levelling tab is offered only when CanViewLevelling is true; every other view is always
    /// listed.
    /// </summary>
    private IEnumerable<ResourceView> ResourceViews => Enum.GetValues<ResourceView>()
        .Where(view => view != ResourceView.Levelling || CanViewLevelling);

    protected override async Task OnParametersSetAsync()
    {
        // Only an activity change resets state. Parameter updates from a parent refresh, such as a
        // new Panel after a save, leave an open editor and its inputs alone.
        if (ActivityId == loadedActivityId) return;
        loadedActivityId = ActivityId;
        editorVisible = false;
        panelNotice = null;
        ResetForms();
        await LoadPickerAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after rendering so the drawer markup exists before the script is called. The flag
        // is cleared before awaiting so a render during the call does not open the drawer twice.
        if (editorVisible && drawerNeedsOpen)
        {
            drawerNeedsOpen = false;
            await Js.InvokeAsync<object>("facadePmScheduleBottomPanel.showResourceDrawer");
        }
    }

    private async Task OpenEditorAsync(ResourceEditor value)
    {
        if (!CanManageResources) return;
        // With a null Panel the comparison is null == 0, which is false, so the assignment editor
        // still opens.
        if (value == ResourceEditor.Assignment && Panel?.Requirements.Count == 0)
        {
            errors = ["Create a resource demand before assigning a named resource."];
            return;
        }

        editor = value;
        errors = [];
        assignAfterDemandSave = false;
        search = null;
        typeFilter = null;
        kindFilter = null;
        // ResetForms must run before LoadPickerAsync because it picks the requirementId that the
        // assignment search uses.
        ResetForms();
        await LoadPickerAsync();
        editorVisible = true;
        drawerNeedsOpen = true;
    }

    private async Task OpenAssignmentForAsync(int selectedRequirementId)
    {
        // OpenEditorAsync has already searched using the first requirement, so the chosen
        // requirement is set afterwards and the picker is loaded a second time.
        await OpenEditorAsync(ResourceEditor.Assignment);
        requirementId = selectedRequirementId;
        assignment.ResourceId = 0;
        await LoadPickerAsync();
    }

    private async Task CloseEditorAsync()
    {
        await Js.InvokeAsync<object>("facadePmScheduleBottomPanel.closeResourceDrawer");
        editorVisible = false;
        errors = [];
        assignAfterDemandSave = false;
        drawerNeedsOpen = false;
    }

    private void ResetForms()
    {
        // Unset dates fall back to today, and an unset finish to the start. Example: both unset
        // gives a one-day range of today to today.
        var start = PlannedStart == default ? DateOnly.FromDateTime(DateTime.Today) : PlannedStart;
        var finish = PlannedFinish == default ? start : PlannedFinish;
        requirement = new ActivityResourceRequirement
        {
            ProjectId = ProjectId,
            FacadeActivityId = ActivityId,
            RequiredQuantity = 1,
            UnitsPerDay = 1,
            PlannedStartDate = start,
            PlannedFinishDate = finish,
            IsPrimary = true,
            IsActive = true
        };
        assignment = new ResourceAllocation
        {
            FacadeActivityId = ActivityId,
            AssignmentStatus = ResourceAssignmentStatus.Planned,
            PlannedQuantity = 1,
            UnitsPerDay = 1,
            PlannedStartDate = start,
            PlannedFinishDate = finish,
            IsPrimary = true
        };
        // Preselects the first listed demand, or 0 when there are none or Panel is null.
        requirementId = Panel?.Requirements.FirstOrDefault()?.Id ?? 0;
    }

    private async Task LoadPickerAsync()
    {
        if (!CanManageResources)
        {
            pickerRows = [];
            return;
        }

        // Assignment editing with no requirement yields an empty list without calling the service.
        // Missing or unparseable type and kind filters are passed as null.
        pickerRows = editor == ResourceEditor.Assignment
            ? requirementId <= 0
                ? []
                : await ResourceAssignmentService.SearchAssignmentResourcesAsync(requirementId, search)
            : await ResourceAssignmentService.SearchRequirementResourcesAsync(
                search,
                Enum.TryParse<ResourceType>(typeFilter, out var type) ? type : null,
                Enum.TryParse<ResourceKind>(kindFilter, out var kind) ? kind : null);
    }

    private async Task SearchChangedAsync()
    {
        ClearEditorErrors();
        await LoadPickerAsync();
    }

    private async Task TypeChangedAsync(ChangeEventArgs args)
    {
        typeFilter = args.Value?.ToString();
        // A kind that ResourceCompatibilityPolicy does not allow for the newly chosen type is
        // dropped. The chosen resource is cleared because it may not appear in the new results.
        if (Enum.TryParse<ResourceKind>(kindFilter, out var selectedKind) &&
            !DemandKinds.Contains(selectedKind))
            kindFilter = null;
        requirement.ResourceId = 0;
        ClearEditorErrors();
        await LoadPickerAsync();
    }

    private async Task KindChangedAsync(ChangeEventArgs args)
    {
        kindFilter = args.Value?.ToString();
        requirement.ResourceId = 0;
        ClearEditorErrors();
        await LoadPickerAsync();
    }

    private async Task RequirementChangedAsync(ChangeEventArgs args)
    {
        // An empty or non-numeric value becomes 0, which empties the picker and blocks
        // AssignmentReadyToSave.
        requirementId = int.TryParse(args.Value?.ToString(), out var value) ? value : 0;
        assignment.ResourceId = 0;
        ClearEditorErrors();
        await LoadPickerAsync();
    }

    /// <summary>
    /// With no valid type filter the policy is asked with null.
    /// </summary>
    private IEnumerable<ResourceKind> DemandKinds =>
        ResourceCompatibilityPolicy.RequirementKindsFor(
            Enum.TryParse<ResourceType>(typeFilter, out var type) ? type : null);

    private ActivityResourceRequirementRow? SelectedRequirement =>
        Panel?.Requirements.FirstOrDefault(row => row.Id == requirementId);

    private void ClearEditorErrors() => errors = [];

    /// <summary>
    /// Quantity must be positive but units per day may be zero, and a same-day range is allowed.
    /// Example: quantity 1, units 0, start = finish passes once a resource is picked.
    /// </summary>
    private bool RequirementReadyToSave =>
        requirement.ResourceId > 0 &&
        requirement.RequiredQuantity > decimal.Zero &&
        requirement.UnitsPerDay >= decimal.Zero &&
        requirement.PlannedFinishDate >= requirement.PlannedStartDate;

    /// <summary>
    /// Unlike a demand, an assignment may carry a planned quantity of zero.
    /// </summary>
    private bool AssignmentReadyToSave =>
        requirementId > 0 &&
        assignment.ResourceId > 0 &&
        assignment.PlannedQuantity >= decimal.Zero &&
        assignment.PlannedFinishDate >= assignment.PlannedStartDate;

    private async Task AddRequirementAsync()
    {
        if (!CanManageResources) return;
        var result = await ResourceAssignmentService.CreateRequirementAsync(requirement);
        if (!result.Succeeded)
        {
            errors = [.. result.Errors];
            return;
        }

        // The refresh runs before the editor is either switched or closed, so the parent can
        // update the panel while the editor may stay open for the chained assignment.
        await RefreshRequested.InvokeAsync();
        panelNotice = "Resource demand saved.";
        // Chaining needs the returned Id. If it is null, the code falls through and closes the
        // drawer even when chaining was requested.
        if (assignAfterDemandSave && result.Id is { } savedRequirementId)
        {
            editor = ResourceEditor.Assignment;
            // ResetForms selects the first demand, so the saved demand's id is applied after it.
            ResetForms();
            requirementId = savedRequirementId;
            assignAfterDemandSave = false;
            search = null;
            await LoadPickerAsync();
            return;
        }

        await CloseEditorAsync();
    }

    private async Task AddAssignmentAsync()
    {
        if (!CanManageResources) return;
        if (requirementId <= 0)
        {
            errors = ["Select a requirement before assigning a named resource."];
            return;
        }
        // The selected demand is copied onto the entity only at save time, because the dropdown
        // edits requirementId, not the entity.
        assignment.ActivityResourceRequirementId = requirementId;
        var result = await ResourceAssignmentService.AssignResourceAsync(assignment);
        await CompleteSaveAsync(result, "Named resource assigned.");
    }

    private async Task CompleteSaveAsync(ActivityResourceSaveResult result, string successMessage)
    {
        // On failure the drawer stays open and shows the service's errors.
        if (!result.Succeeded)
        {
            errors = [.. result.Errors];
            return;
        }
        // Here the drawer closes before the refresh, the reverse of the order in
        // AddRequirementAsync.
        panelNotice = successMessage;
        await CloseEditorAsync();
        await RefreshRequested.InvokeAsync();
    }

    private async Task RemoveRequirementAsync(int id)
    {
        if (!CanManageResources) return;
        // Runs straight from the panel without the editor, so editor state and errors are left as
        // they are.
        await ResourceAssignmentService.ArchiveRequirementAsync(id);
        panelNotice = "Resource demand removed.";
        await RefreshRequested.InvokeAsync();
    }

    /// <summary>
    /// Shows at most two decimals and drops trailing zeros, for example 2.50 gives "2.5" and 3.00
    /// gives "3".
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("0.##");

    private static string RequirementStatus(ActivityResourceRequirementRow row)
    {
        // Over-assignment is checked first. Example: over-assigned 0.5 with 1 still remaining
        // reports "Over-assigned".
        if (row.OverAssignedQuantity > decimal.Zero) return "Over-assigned";
        if (row.RemainingQuantity > decimal.Zero) return "Unfilled";
        return "Filled";
    }

    private static string PlanningFlags(ResourcePlanningPeriodRow row)
    {
        // Every matching flag is listed in a fixed order. Example: overloaded with 2 unfilled
        // gives "Overload, Unfilled", and no flags gives "OK".
        var flags = new List<string>();
        if (row.IsOverloaded) flags.Add("Overload");
        if (row.UnfilledDemand > decimal.Zero) flags.Add("Unfilled");
        if (row.OverAssignedDemand > decimal.Zero) flags.Add("Over-assigned");
        if (row.UnavailableConflictCount > 0) flags.Add("Unavailable");
        return flags.Count == 0 ? "OK" : string.Join(", ", flags);
    }

    /// <summary>
    /// Only DailyDemand needs a spaced label; other views use their enum names.
    /// </summary>
    private static string ResourceViewLabel(ResourceView view) =>
        view == ResourceView.DailyDemand ? "Daily Demand" : view.ToString();

    private static string OperationsViewLabel(OperationsView view) =>
        view == OperationsView.ActualUsage ? "Actual Usage" : view.ToString();

    private enum ResourceView { Assignments, DailyDemand, Operations, Levelling }
    private enum ResourceEditor { Requirement, Assignment }
    private enum OperationsView { Capacity, Bookings, ActualUsage, Readiness, Forecast, Crew }
}
