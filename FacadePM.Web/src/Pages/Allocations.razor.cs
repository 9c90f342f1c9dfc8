/*
 * Lets a user pick a non-archived project, narrow its activities and existing resource allocations
 * with two search boxes, and record a new allocation through the assignment service. The markup is
 * built by hand in BuildRenderTree, which hands the create form to BuildAllocationForm. All state
 * lives in the page's fields: the selected project id, the two search strings, the allocation
 * being edited and the loaded lists. OnInitializedAsync fills the project list once.
 * ProjectChangedAsync resets the form and then loads the project's activities, allocations and
 * resource picker. The search handlers reload the affected lists, and SaveAsync sends the form to
 * the service and refreshes the register on success. Every load opens and disposes its own context
 * from the factory.
 */
using System.Linq.Expressions;
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Both routes lead to this same page, so either URL opens the allocation register.
/// </summary>
[Route("/allocations")]
[Route("/resource-allocations")]
[Allocations.InteractiveServerRenderModeAttribute]
public class Allocations : ComponentBase
{
    /// <summary>
    /// Supplies the resource picker search and performs the save. The page only reads its result's
    /// Succeeded flag and Errors list.
    /// </summary>
    [Inject] private ActivityResourceAssignmentService AssignmentService { get; set; } = default!;
    /// <summary>
    /// Each load or query creates its own short-lived context instead of holding one for the page's
    /// lifetime. This keeps overlapping UI events from sharing a context.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Computed once per page instance. It supplies the Status dropdown options in the enum's
    /// declaration order.
    /// </summary>
    private readonly ResourceAssignmentStatus[] statuses = Enum.GetValues<ResourceAssignmentStatus>();
    /// <summary>
    /// Zero means no project is chosen. It disables the searches, hides the form and register, and
    /// makes the loaders return empty lists.
    /// </summary>
    private int selectedProjectId;
    /// <summary>
    /// The EditForm model. It is replaced with a fresh instance rather than cleared after a project
    /// change or a successful save, so EditForm builds a new edit context and old validation
    /// messages do not carry over.
    /// </summary>
    private ResourceAllocation allocation = NewAllocation();
    /// <summary>
    /// Null or whitespace means no activity filter. Otherwise the trimmed text is matched as a
    /// substring.
    /// </summary>
    private string? activitySearch;
    private string? resourceSearch;
    /// <summary>
    /// Set only after a successful save. It is cleared on a project change and at the start of
    /// every save.
    /// </summary>
    private string? statusMessage;
    private List<Project> projects = [];
    /// <summary>
    /// Holds at most 75 rows, already narrowed by the activity search. It feeds both the Activity
    /// dropdown and SelectedActivity.
    /// </summary>
    private List<FacadeActivity> activities = [];
    private List<ResourcePickerRow> resources = [];
    /// <summary>
    /// Holds at most 200 rows for the register table, narrowed by both searches.
    /// </summary>
    private List<ResourceAllocation> allocations = [];
    private List<string> errors = [];

    /// <summary>
    /// Looks only within the loaded, filtered activities. If a later search drops the chosen
    /// activity, this returns null and the context panel disappears, although FacadeActivityId
    /// keeps its value.
    /// </summary>
    private FacadeActivity? SelectedActivity =>
        activities.FirstOrDefault(activity => activity.Id == allocation.FacadeActivityId);

    /// <summary>
    /// Relative link that carries the project when one is selected. For example, project 12 gives
    /// "schedule-builder?projectId=12", and no selection gives the bare path.
    /// </summary>
    private string ScheduleBuilderHref => selectedProjectId > 0
        ? $"schedule-builder?projectId={selectedProjectId}"
        : "schedule-builder";

    /// <summary>
    /// The sequence numbers are fixed constants that Blazor's diffing uses to match output between
    /// renders. Code inside a loop reuses the same numbers each iteration. New output needs new,
    /// unused numbers rather than a renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Resource Allocations")));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Resource allocations</h1>\n        <p>Secondary allocation register for named resources. Resource levelling and date movement are not performed.</p></div></header>");

        // The success banner appears only when the message has visible text.
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "success-message");
            builder.AddContent(7, statusMessage);
            builder.CloseElement();
        }

        // Lists the service's errors from the last failed save, one paragraph per message.
        if (errors.Count > 0)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "validation-summary");
            foreach (var error in errors)
            {
                builder.OpenElement(10, "p");
                builder.AddContent(11, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "summary-panel allocation-register-filter");

        builder.OpenElement(14, "label");
        builder.AddContent(15, "Project ");
        builder.OpenElement(16, "select");
        // The select's value is written out one way only. Changes come back solely through
        // ProjectChangedAsync, which parses the raw value.
        builder.AddAttribute(17, "value", selectedProjectId);
        // Creating the callback with this page as receiver makes Blazor re-render the page once
        // the async handler finishes.
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ProjectChangedAsync));
        builder.OpenElement(19, "option");
        builder.AddAttribute(20, "value", "0");
        builder.AddContent(21, "Select project");
        builder.CloseElement();
        foreach (var project in projects)
        {
            builder.OpenElement(22, "option");
            builder.AddAttribute(23, "value", project.Id);
            builder.AddContent(24, project.ProjectNumber);
            builder.AddContent(25, " - ");
            builder.AddContent(26, project.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "label");
        builder.AddContent(29, "Activity search ");
        builder.OpenComponent<InputText>(30);
        // Both search boxes stay disabled until a project is chosen, because the loaders return
        // nothing for project 0.
        builder.AddComponentParameter(31, "disabled", selectedProjectId <= 0);
        builder.AddComponentParameter(32, "placeholder", "Code, name, WBS");
        builder.AddComponentParameter(33, "Value", activitySearch);
        // Each committed change to the activity search reloads both the activity list and the
        // register. The resource picker is left alone because it does not depend on this text.
        builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string?>(this, async value =>
        {
            activitySearch = value;
            await LoadProjectDataAsync();
        }));
        builder.AddComponentParameter(35, "ValueExpression", (Expression<Func<string?>>)(() => activitySearch));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(37, "label");
        builder.AddContent(38, "Resource search ");
        builder.OpenComponent<InputText>(39);
        builder.AddComponentParameter(40, "disabled", selectedProjectId <= 0);
        builder.AddComponentParameter(41, "Value", resourceSearch);
        builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string?>(this, async value =>
        {
            resourceSearch = value;
            // A resource search change refreshes both the picker options and the register, because
            // both filter on resourceSearch.
            await ResourceSearchChangedAsync();
        }));
        builder.AddComponentParameter(43, "ValueExpression", (Expression<Func<string?>>)(() => resourceSearch));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "form-actions");
        builder.OpenElement(47, "a");
        builder.AddAttribute(48, "class", "secondary-button");
        builder.AddAttribute(49, "href", ScheduleBuilderHref);
        builder.AddContent(50, "Open Schedule Builder");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Without a project, rendering stops after the filter panel, so no form, context panel or
        // table is built.
        if (selectedProjectId <= 0)
        {
            builder.AddMarkupContent(51, "<p class=\"empty-state\">Select a project before creating or reviewing resource allocations.</p>");
            return;
        }

        // OnValidSubmit calls SaveAsync only after the form's validation passes. Invalid input
        // never reaches the service.
        builder.OpenComponent<EditForm>(52);
        builder.AddComponentParameter(53, "Model", allocation);
        builder.AddComponentParameter(54, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(55, "FormName", "create-allocation");
        builder.AddComponentParameter(56, "class", "form-panel");
        // The edit context passed in is ignored. The lambda returns the BuildAllocationForm method
        // group as the fragment, so the form content renders inside EditForm and receives its
        // cascaded edit context.
        builder.AddAttribute(57, "ChildContent", (RenderFragment<EditContext>)(context => BuildAllocationForm));
        builder.CloseComponent();

        // Read once into a local so the lookup runs a single time and all the panel's lines
        // describe the same activity.
        var selectedActivity = SelectedActivity;
        if (selectedActivity != null)
        {
            builder.OpenElement(166, "section");
            builder.AddAttribute(167, "class", "summary-panel compact-context-panel");
            builder.OpenElement(168, "h2");
            builder.AddContent(169, selectedActivity.ActivityCode);
            builder.AddContent(170, " - ");
            builder.AddContent(171, selectedActivity.Name);
            builder.CloseElement();
            builder.OpenElement(173, "p");
            // An activity with no WBS node loaded shows "Unassigned" instead of a code and name.
            builder.AddContent(174, selectedActivity.WbsNode == null
                ? "Unassigned"
                : selectedActivity.WbsNode.Code + " - " + selectedActivity.WbsNode.Name);
            builder.CloseElement();
            builder.OpenElement(176, "p");
            builder.AddContent(177, "Planned: ");
            builder.AddContent(178, selectedActivity.PlannedStartDate);
            builder.AddContent(179, " to ");
            builder.AddContent(180, selectedActivity.PlannedFinishDate);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(181, "section");
        builder.AddAttribute(182, "class", "summary-panel");
        builder.AddMarkupContent(183, "<h2>Allocations by activity</h2>");
        // An empty result can come from the project having no allocations or from the searches
        // excluding them all.
        if (allocations.Count == 0)
        {
            builder.AddMarkupContent(184, "<p class=\"empty-state\">No resource allocations match the selected project and search.</p>");
        }
        else
        {
            builder.OpenElement(185, "table");
            builder.AddAttribute(186, "class", "data-table");
            builder.AddMarkupContent(187, "<thead><tr><th>Activity</th><th>Resource</th><th>Status</th><th>Planned</th><th>Actual</th><th>Remaining</th><th>Dates</th><th>Warning</th></tr></thead>");
            builder.OpenElement(188, "tbody");
            foreach (var item in allocations)
            {
                builder.OpenElement(189, "tr");
                builder.OpenElement(190, "td");
                // The navigations are included by the allocation query. The null-conditional
                // access renders an empty cell rather than throwing if one is absent.
                builder.AddContent(191, item.FacadeActivity?.ActivityCode);
                builder.AddContent(192, " - ");
                builder.AddContent(193, item.FacadeActivity?.Name);
                builder.CloseElement();
                builder.OpenElement(195, "td");
                builder.AddContent(196, item.Resource?.ResourceCode);
                builder.AddContent(197, " - ");
                builder.AddContent(198, item.Resource?.Name);
                builder.CloseElement();
                builder.OpenElement(200, "td");
                builder.AddContent(201, item.AssignmentStatus);
                builder.CloseElement();
                builder.OpenElement(203, "td");
                builder.AddContent(204, item.PlannedQuantity);
                builder.CloseElement();
                builder.OpenElement(206, "td");
                builder.AddContent(207, item.ActualQuantity);
                builder.CloseElement();
                builder.OpenElement(209, "td");
                builder.AddContent(210, item.RemainingQuantity);
                builder.CloseElement();
                builder.OpenElement(212, "td");
                builder.AddContent(213, item.PlannedStartDate);
                builder.AddContent(214, " to ");
                builder.AddContent(215, item.PlannedFinishDate);
                builder.CloseElement();
                builder.OpenElement(217, "td");
                // The warning column relies on the entity's own comparison, so it shows the same
                // rule as the form's warning.
                builder.AddContent(218, item.ActualQuantityExceedsPlanned() ? "Actual exceeds planned" : "");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Each input follows the same Value, ValueChanged and ValueExpression pattern, the
    /// hand-written form of two-way binding. ValueChanged writes straight onto the current
    /// allocation instance, and ValueExpression tells validation which model property the input
    /// belongs to.
    /// </summary>
    private void BuildAllocationForm(RenderTreeBuilder form)
    {
        // Connects the model's data-annotation rules to the edit context. These rules decide
        // whether OnValidSubmit fires and what the summary lists.
        form.OpenComponent<DataAnnotationsValidator>(58);
        form.CloseComponent();
        form.OpenComponent<ValidationSummary>(60);
        form.AddComponentParameter(61, "class", "validation-summary");
        form.CloseComponent();

        form.OpenElement(63, "label");
        form.AddContent(64, "Activity ");
        form.OpenComponent<InputSelect<int>>(65);
        form.AddComponentParameter(66, "Value", allocation.FacadeActivityId);
        form.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { allocation.FacadeActivityId = value; }));
        form.AddComponentParameter(68, "ValueExpression", (Expression<Func<int>>)(() => allocation.FacadeActivityId));
        form.AddComponentParameter(69, "ChildContent", (RenderFragment)(options =>
        {
            // The value-0 option shows while no activity is chosen, which is also the default id
            // in a new allocation.
            options.AddMarkupContent(70, "<option value=\"0\">Select activity</option>");
            foreach (var activity in activities)
            {
                options.OpenElement(71, "option");
                options.AddAttribute(72, "value", activity.Id);
                options.AddContent(73, activity.ActivityCode);
                options.AddContent(74, " - ");
                options.AddContent(75, activity.Name);
                options.CloseElement();
            }
        }));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(77, "label");
        form.AddContent(78, "Resource ");
        form.OpenComponent<InputSelect<int>>(79);
        form.AddComponentParameter(80, "Value", allocation.ResourceId);
        form.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { allocation.ResourceId = value; }));
        form.AddComponentParameter(82, "ValueExpression", (Expression<Func<int>>)(() => allocation.ResourceId));
        form.AddComponentParameter(83, "ChildContent", (RenderFragment)(options =>
        {
            options.AddMarkupContent(84, "<option value=\"0\">Select resource</option>");
            // The options come from the service search and are not narrowed to the selected
            // project by this page.
            foreach (var resource in resources)
            {
                options.OpenElement(85, "option");
                options.AddAttribute(86, "value", resource.Id);
                options.AddContent(87, resource.Label);
                options.CloseElement();
            }
        }));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(89, "label");
        form.AddContent(90, "Status ");
        form.OpenComponent<InputSelect<ResourceAssignmentStatus>>(91);
        form.AddComponentParameter(92, "Value", allocation.AssignmentStatus);
        form.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<ResourceAssignmentStatus>(this, value => { allocation.AssignmentStatus = value; }));
        form.AddComponentParameter(94, "ValueExpression", (Expression<Func<ResourceAssignmentStatus>>)(() => allocation.AssignmentStatus));
        form.AddComponentParameter(95, "ChildContent", (RenderFragment)(options =>
        {
            // There is no placeholder option, so a status is always selected. New allocations
            // start as Planned.
            foreach (var status in statuses)
            {
                options.OpenElement(96, "option");
                options.AddAttribute(97, "value", status);
                options.AddContent(98, status);
                options.CloseElement();
            }
        }));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(100, "label");
        form.AddContent(101, "Planned quantity ");
        form.OpenComponent<InputNumber<decimal>>(102);
        form.AddComponentParameter(103, "Value", allocation.PlannedQuantity);
        form.AddComponentParameter(104, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { allocation.PlannedQuantity = value; }));
        form.AddComponentParameter(105, "ValueExpression", (Expression<Func<decimal>>)(() => allocation.PlannedQuantity));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(107, "label");
        form.AddContent(108, "Actual quantity ");
        form.OpenComponent<InputNumber<decimal>>(109);
        form.AddComponentParameter(110, "Value", allocation.ActualQuantity);
        form.AddComponentParameter(111, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { allocation.ActualQuantity = value; }));
        form.AddComponentParameter(112, "ValueExpression", (Expression<Func<decimal>>)(() => allocation.ActualQuantity));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(114, "label");
        form.AddContent(115, "Units/day ");
        form.OpenComponent<InputNumber<decimal>>(116);
        form.AddComponentParameter(117, "Value", allocation.UnitsPerDay);
        form.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { allocation.UnitsPerDay = value; }));
        form.AddComponentParameter(119, "ValueExpression", (Expression<Func<decimal>>)(() => allocation.UnitsPerDay));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(121, "label");
        form.AddContent(122, "Planned start ");
        form.OpenComponent<InputDate<DateOnly>>(123);
        form.AddComponentParameter(124, "Value", allocation.PlannedStartDate);
        form.AddComponentParameter(125, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => { allocation.PlannedStartDate = value; }));
        form.AddComponentParameter(126, "ValueExpression", (Expression<Func<DateOnly>>)(() => allocation.PlannedStartDate));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(128, "label");
        form.AddContent(129, "Planned finish ");
        form.OpenComponent<InputDate<DateOnly>>(130);
        form.AddComponentParameter(131, "Value", allocation.PlannedFinishDate);
        form.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => { allocation.PlannedFinishDate = value; }));
        form.AddComponentParameter(133, "ValueExpression", (Expression<Func<DateOnly>>)(() => allocation.PlannedFinishDate));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(135, "label");
        form.AddContent(136, "Actual start ");
        // Actual dates are nullable, so leaving the input empty stores null instead of a date.
        form.OpenComponent<InputDate<DateOnly?>>(137);
        form.AddComponentParameter(138, "Value", allocation.ActualStartDate);
        form.AddComponentParameter(139, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value => { allocation.ActualStartDate = value; }));
        form.AddComponentParameter(140, "ValueExpression", (Expression<Func<DateOnly?>>)(() => allocation.ActualStartDate));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(142, "label");
        form.AddContent(143, "Actual finish ");
        form.OpenComponent<InputDate<DateOnly?>>(144);
        form.AddComponentParameter(145, "Value", allocation.ActualFinishDate);
        form.AddComponentParameter(146, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value => { allocation.ActualFinishDate = value; }));
        form.AddComponentParameter(147, "ValueExpression", (Expression<Func<DateOnly?>>)(() => allocation.ActualFinishDate));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(149, "label");
        form.AddAttribute(150, "class", "checkbox");
        form.OpenComponent<InputCheckbox>(151);
        form.AddComponentParameter(152, "Value", allocation.IsPrimary);
        form.AddComponentParameter(153, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { allocation.IsPrimary = value; }));
        form.AddComponentParameter(154, "ValueExpression", (Expression<Func<bool>>)(() => allocation.IsPrimary));
        form.CloseComponent();
        form.AddContent(155, " Primary");
        form.CloseElement();

        form.OpenElement(157, "label");
        form.AddAttribute(158, "class", "full");
        form.AddContent(159, "Notes ");
        form.OpenComponent<InputTextArea>(160);
        form.AddComponentParameter(161, "Value", allocation.Notes);
        form.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => { allocation.Notes = value; }));
        form.AddComponentParameter(163, "ValueExpression", (Expression<Func<string?>>)(() => allocation.Notes));
        form.CloseComponent();
        form.CloseElement();

        // Re-evaluated on every render, so the warning appears as soon as the edited quantities
        // make actual exceed planned. It does not block submission.
        if (allocation.ActualQuantityExceedsPlanned())
        {
            form.AddMarkupContent(164, "<p class=\"warning-state full\">Actual quantity exceeds planned quantity.</p>");
        }

        // A plain submit button triggers EditForm's submit, which runs validation before
        // OnValidSubmit.
        form.AddMarkupContent(165, "<div class=\"form-actions\"><button type=\"submit\">Save allocation</button></div>");
    }

    /// <summary>
    /// Runs once per page instance. Only non-archived projects are listed, ordered by project
    /// number.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.Where(project => !project.IsArchived).OrderBy(project => project.ProjectNumber).ToListAsync();
    }

    private async Task ProjectChangedAsync(ChangeEventArgs args)
    {
        // An unparseable value or the "0" placeholder option both become 0, which clears the
        // selection.
        selectedProjectId = int.TryParse(args.Value?.ToString(), out var parsed) ? parsed : 0;
        // The form, errors and banner are reset so nothing entered for the previous project
        // carries over.
        allocation = NewAllocation();
        errors = [];
        statusMessage = null;
        // Activities and allocations load first, then the resource picker. The picker depends only
        // on selectedProjectId and resourceSearch.
        await LoadProjectDataAsync();
        await LoadResourcesAsync();
    }

    private async Task LoadProjectDataAsync()
    {
        // With no project, both lists are emptied without touching the database. The resource list
        // is handled separately by LoadResourcesAsync.
        if (selectedProjectId <= 0)
        {
            activities = [];
            allocations = [];
            return;
        }

        await using var db = await DbFactory.CreateDbContextAsync();
        // The query is read-only, so nothing is tracked. WbsNode is included for the context panel
        // and for the WBS search terms.
        var activityQuery = db.FacadeActivities
            .AsNoTracking()
            .Include(activity => activity.WbsNode)
            .Where(activity => activity.ProjectId == selectedProjectId && !activity.IsArchived);

        if (!string.IsNullOrWhiteSpace(activitySearch))
        {
            // Wraps the trimmed text in LIKE wildcards, so "  A10 " becomes "%A10%" and matches
            // anywhere in the field. Case sensitivity follows the database's collation.
            var term = $"%{activitySearch.Trim()}%";
            activityQuery = activityQuery.Where(activity =>
                EF.Functions.Like(activity.ActivityCode, term) ||
                EF.Functions.Like(activity.Name, term) ||
                (activity.WbsNode != null && EF.Functions.Like(activity.WbsNode.Code, term)) ||
                (activity.WbsNode != null && EF.Functions.Like(activity.WbsNode.Name, term)));
        }

        // Sorted by code and capped at 75 before loading, so large projects show only the first 75
        // matches.
        activities = await activityQuery.OrderBy(activity => activity.ActivityCode).Take(75).ToListAsync();

        // Filters on the activity's project only. Unlike the activity list, allocations on
        // archived activities are still included.
        var allocationQuery = db.ResourceAllocations
            .AsNoTracking()
            .Include(item => item.FacadeActivity)
            .Include(item => item.Resource)
            .Where(item => item.FacadeActivity!.ProjectId == selectedProjectId);

        // For allocations, the activity search checks only the activity code and name, not the WBS
        // fields used for the activity list.
        if (!string.IsNullOrWhiteSpace(activitySearch))
        {
            var term = $"%{activitySearch.Trim()}%";
            allocationQuery = allocationQuery.Where(item =>
                EF.Functions.Like(item.FacadeActivity!.ActivityCode, term) ||
                EF.Functions.Like(item.FacadeActivity.Name, term));
        }

        if (!string.IsNullOrWhiteSpace(resourceSearch))
        {
            var term = $"%{resourceSearch.Trim()}%";
            allocationQuery = allocationQuery.Where(item =>
                EF.Functions.Like(item.Resource!.ResourceCode, term) ||
                EF.Functions.Like(item.Resource.Name, term));
        }

        // Ordered by activity code, then resource code, before the cap of 200 rows, so the cap
        // always keeps the same leading rows.
        allocations = await allocationQuery
            .OrderBy(item => item.FacadeActivity!.ActivityCode)
            .ThenBy(item => item.Resource!.ResourceCode)
            .Take(200)
            .ToListAsync();
    }

    /// <summary>
    /// Passes the raw search text, possibly null, to the service. With no project, the list is
    /// simply emptied.
    /// </summary>
    private async Task LoadResourcesAsync() =>
        resources = selectedProjectId > 0
            ? await AssignmentService.SearchResourcesAsync(resourceSearch)
            : [];

    private async Task ResourceSearchChangedAsync()
    {
        await LoadResourcesAsync();
        // The picker options are refreshed before the register so both reflect the same search
        // text.
        await LoadProjectDataAsync();
    }

    /// <summary>
    /// Reached only through OnValidSubmit. A failure keeps the entered values so the user can
    /// correct them. A success starts a fresh model and reloads only activities and allocations,
    /// because the picker options are unaffected.
    /// </summary>
    private async Task SaveAsync()
    {
        errors = [];
        statusMessage = null;
        var result = await AssignmentService.AssignResourceAsync(allocation);
        if (!result.Succeeded)
        {
            errors = result.Errors.ToList();
            return;
        }

        statusMessage = "Allocation saved.";
        allocation = NewAllocation();
        await LoadProjectDataAsync();
    }

    /// <summary>
    /// The ids default to 0, so both dropdowns show their placeholder. Planned dates run from today
    /// to seven days later, taken from the server's local clock.
    /// </summary>
    private static ResourceAllocation NewAllocation() => new()
    {
        AssignmentStatus = ResourceAssignmentStatus.Planned,
        PlannedQuantity = 1,
        UnitsPerDay = 1,
        PlannedStartDate = DateOnly.FromDateTime(DateTime.Today),
        PlannedFinishDate = DateOnly.FromDateTime(DateTime.Today.AddDays(7))
    };

    /// <summary>
    /// A subclass of the abstract render-mode attribute that supplies the interactive server mode
    /// applied to this page.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
