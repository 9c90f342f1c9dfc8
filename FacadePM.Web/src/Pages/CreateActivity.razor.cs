/*
 * Renders a form page at /activities/create for entering a new facade activity, then hands it to
 * the activity service to create. On initialization it loads projects, zones with their elevation
 * and building, and non-archived WBS nodes from one short-lived database context. It can also
 * preselect a project and WBS node from the query string. BuildRenderTree builds the render tree
 * by hand and wraps BuildFormContent in an EditForm, and AddBoundInput wires each input's value,
 * change callback and expression to a field of the private form model. Choosing a project clears
 * zone and WBS and refreshes the Activity ID preview; a valid submit builds a request, calls
 * CreateAsync and returns to the activity list, or shows the message of an
 * InvalidOperationException.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using FacadePM.Application.Activities;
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
/// The nested attribute runs the page in interactive server mode, so select change callbacks and
/// the submit handler execute on the server while the page is live.
/// </summary>
[Route("/activities/create")]
[CreateActivity.InteractiveServerModeAttribute]
public class CreateActivity : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private FacadeActivityService ActivityService { get; set; } = null!;
    /// <summary>
    /// A factory rather than an injected context, so OnInitializedAsync opens and disposes its own
    /// context for the loading queries.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// Bound from the projectId query string and read only in OnInitializedAsync to preselect the
    /// project.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Applied only when it names a loaded, non-archived WBS node of the preselected project.
    /// </summary>
    [SupplyParameterFromQuery(Name = "wbsNodeId")]
    public int? WbsNodeId { get; set; }

    /// <summary>
    /// The single model the EditForm validates and every input writes into; planned dates start at
    /// today and 14 days later, and the unit defaults to m2.
    /// </summary>
    private readonly CreateActivityForm activity = new()
    {
        PlannedStartDate = DateOnly.FromDateTime(DateTime.Today),
        PlannedFinishDate = DateOnly.FromDateTime(DateTime.Today.AddDays(14)),
        UnitOfMeasure = "m2"
    };
    /// <summary>
    /// These lists are loaded once per page; ProjectZones and ProjectWbsNodes narrow them by the
    /// selected project without querying again.
    /// </summary>
    private List<Project> projects = [];
    private List<Zone> zones = [];
    private List<ProjectWbsNode> wbsNodes = [];
    private readonly ActivityType[] activityTypes = Enum.GetValues<ActivityType>();
    private readonly ActivityStatus[] statuses = Enum.GetValues<ActivityStatus>();
    private string? errorMessage;
    /// <summary>
    /// When true, the Activity ID field is an editable text input and its text is sent on save;
    /// when false, a read-only box shows nextActivityIdPreview.
    /// </summary>
    private bool manualActivityId;
    /// <summary>
    /// Stays "Auto" until a project is known, either from the query string or after a project is
    /// chosen.
    /// </summary>
    private string nextActivityIdPreview = "Auto";

    /// <summary>
    /// Zones reach their project only through Elevation.Building, so a zone missing either compares
    /// as null and is left out. With ProjectId 0 (nothing chosen) every loaded zone is listed; with
    /// project 5 chosen, only zones whose building has ProjectId 5.
    /// </summary>
    private IEnumerable<Zone> ProjectZones => activity.ProjectId > 0
        ? zones.Where(zone => zone.Elevation?.Building?.ProjectId == activity.ProjectId)
        : zones;

    /// <summary>
    /// Same rule for WBS nodes, compared on their own ProjectId.
    /// </summary>
    private IEnumerable<ProjectWbsNode> ProjectWbsNodes => activity.ProjectId > 0
        ? wbsNodes.Where(node => node.ProjectId == activity.ProjectId)
        : wbsNodes;

    /// <summary>
    /// Sequence numbers are fixed literals per position so the renderer's diff matches the same
    /// frames across renders; new elements need numbers that do not collide within the same
    /// builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Create Activity")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-header\"><div><h1>Create activity</h1><p>Add a facade activity linked to a project and optional zone.</p></div></header>\n\n");
        builder.OpenComponent<EditForm>(5);
        builder.AddComponentParameter(6, "Model", activity);
        // OnValidSubmit fires only after the validator passes, so SaveAsync never sees a model
        // that breaks the form's attributes.
        builder.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(8, "FormName", "create-activity");
        builder.AddComponentParameter(9, "class", "form-panel");
        // The edit context argument is unused; the fragment always renders BuildFormContent
        // against the activity field.
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // Enables the data-annotation rules on CreateActivityForm; without it the form would
        // submit unchecked.
        builder.OpenComponent<DataAnnotationsValidator>(11);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n    ");
        builder.OpenComponent<ValidationSummary>(13);
        builder.AddComponentParameter(14, "class", "validation-summary");
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n    ");

        builder.OpenElement(16, "label");
        builder.AddMarkupContent(17, "\n        Project\n        ");
        // The callback writes activity.ProjectId before awaiting ProjectChangedAsync, so the
        // cleared zone and WBS and the new preview all use the newly chosen project.
        AddBoundInput<InputSelect<int>, int>(builder, 18, activity.ProjectId,
            EventCallback.Factory.Create<int>(this, async value =>
            {
                activity.ProjectId = value;
                await ProjectChangedAsync();
            }),
            () => activity.ProjectId,
            options =>
            {
                // Value 0 is the "none" choice; the Range(1, ...) rule on ProjectId turns
                // submitting it into the "Select a project." error.
                options.AddMarkupContent(23, "<option value=\"0\">Select project</option>");
                foreach (var project in projects)
                {
                    options.OpenElement(24, "option");
                    options.AddAttribute(25, "value", project.Id);
                    options.AddContent(26, project.ProjectNumber);
                    options.AddContent(27, " - ");
                    options.AddContent(28, project.Name);
                    options.CloseElement();
                }
            });
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n    ");

        builder.OpenElement(30, "label");
        builder.AddMarkupContent(31, "\n        Zone\n        ");
        // Options come from ProjectZones, so after a project change the list re-filters on the
        // next render.
        AddBoundInput<InputSelect<int?>, int?>(builder, 32, activity.ZoneId,
            EventCallback.Factory.Create<int?>(this, value => activity.ZoneId = value),
            () => activity.ZoneId,
            options =>
            {
                // The empty value attribute binds as null for int?, meaning no zone.
                options.AddMarkupContent(37, "<option value>No zone</option>");
                foreach (var zone in ProjectZones)
                {
                    options.OpenElement(38, "option");
                    options.AddAttribute(39, "value", zone.Id);
                    options.AddContent(40, zone.Elevation?.Building?.Name);
                    options.AddContent(41, " / ");
                    options.AddContent(42, zone.Elevation?.Name);
                    options.AddContent(43, " / ");
                    options.AddContent(44, zone.Name);
                    options.CloseElement();
                }
            });
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n    ");

        builder.OpenElement(46, "label");
        builder.AddMarkupContent(47, "\n        WBS\n        ");
        AddBoundInput<InputSelect<int?>, int?>(builder, 48, activity.WbsNodeId,
            EventCallback.Factory.Create<int?>(this, value => activity.WbsNodeId = value),
            () => activity.WbsNodeId,
            options =>
            {
                options.AddMarkupContent(53, "<option value>No WBS</option>");
                foreach (var node in ProjectWbsNodes)
                {
                    options.OpenElement(54, "option");
                    options.AddAttribute(55, "value", node.Id);
                    options.AddContent(56, WbsLabel(node));
                    options.CloseElement();
                }
            });
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n    ");

        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "checkbox full");
        // Toggling re-renders the Activity ID label below, swapping between the text input and the
        // read-only preview.
        AddBoundInput<InputCheckbox, bool>(builder, 60, manualActivityId,
            EventCallback.Factory.Create<bool>(this, value => manualActivityId = value),
            () => manualActivityId);
        builder.AddContent(64, " Manually set Activity ID");
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n    ");

        builder.OpenElement(66, "label");
        builder.AddMarkupContent(67, "\n        Activity ID\n");
        if (manualActivityId)
        {
            AddBoundInput<InputText, string?>(builder, 68, activity.ActivityCode,
                EventCallback.Factory.Create<string?>(this, value => activity.ActivityCode = value),
                () => activity.ActivityCode);
        }
        else
        {
            // A plain element rather than a bound component, so nothing shown here reaches the
            // model.
            builder.OpenElement(72, "input");
            builder.AddAttribute(73, "value", nextActivityIdPreview);
            builder.AddAttribute(74, "readonly");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n    ");

        builder.OpenElement(76, "label");
        builder.AddContent(77, "Name ");
        AddBoundInput<InputText, string?>(builder, 78, activity.Name,
            EventCallback.Factory.Create<string?>(this, value => activity.Name = value!),
            () => activity.Name);
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n    ");

        builder.OpenElement(83, "label");
        builder.AddMarkupContent(84, "\n        Type\n        ");
        // Type and status lists hold every enum member in declaration order, with the member name
        // as both option value and label.
        AddBoundInput<InputSelect<ActivityType>, ActivityType>(builder, 85, activity.ActivityType,
            EventCallback.Factory.Create<ActivityType>(this, value => activity.ActivityType = value),
            () => activity.ActivityType,
            options =>
            {
                foreach (var type in activityTypes)
                {
                    options.OpenElement(90, "option");
                    options.AddAttribute(91, "value", type);
                    options.AddContent(92, type);
                    options.CloseElement();
                }
            });
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n    ");

        builder.OpenElement(94, "label");
        builder.AddMarkupContent(95, "\n        Status\n        ");
        AddBoundInput<InputSelect<ActivityStatus>, ActivityStatus>(builder, 96, activity.Status,
            EventCallback.Factory.Create<ActivityStatus>(this, value => activity.Status = value),
            () => activity.Status,
            options =>
            {
                foreach (var status in statuses)
                {
                    options.OpenElement(101, "option");
                    options.AddAttribute(102, "value", status);
                    options.AddContent(103, status);
                    options.CloseElement();
                }
            });
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n    ");

        builder.OpenElement(105, "label");
        builder.AddContent(106, "Planned start ");
        // Planned dates bind to non-nullable DateOnly, so they always hold a value; the actual
        // dates below use DateOnly? and may be left blank.
        AddBoundInput<InputDate<DateOnly>, DateOnly>(builder, 107, activity.PlannedStartDate,
            EventCallback.Factory.Create<DateOnly>(this, value => activity.PlannedStartDate = value),
            () => activity.PlannedStartDate);
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n    ");

        builder.OpenElement(112, "label");
        builder.AddContent(113, "Planned finish ");
        AddBoundInput<InputDate<DateOnly>, DateOnly>(builder, 114, activity.PlannedFinishDate,
            EventCallback.Factory.Create<DateOnly>(this, value => activity.PlannedFinishDate = value),
            () => activity.PlannedFinishDate);
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n    ");

        builder.OpenElement(119, "label");
        builder.AddContent(120, "Actual start ");
        AddBoundInput<InputDate<DateOnly?>, DateOnly?>(builder, 121, activity.ActualStartDate,
            EventCallback.Factory.Create<DateOnly?>(this, value => activity.ActualStartDate = value),
            () => activity.ActualStartDate);
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n    ");

        builder.OpenElement(126, "label");
        builder.AddContent(127, "Actual finish ");
        AddBoundInput<InputDate<DateOnly?>, DateOnly?>(builder, 128, activity.ActualFinishDate,
            EventCallback.Factory.Create<DateOnly?>(this, value => activity.ActualFinishDate = value),
            () => activity.ActualFinishDate);
        builder.CloseElement();
        builder.AddMarkupContent(132, "\n    ");

        builder.OpenElement(133, "label");
        builder.AddContent(134, "Planned quantity ");
        // The model's Range rule rejects negative values and values above 999999999.
        AddBoundInput<InputNumber<decimal>, decimal>(builder, 135, activity.PlannedQuantity,
            EventCallback.Factory.Create<decimal>(this, value => activity.PlannedQuantity = value),
            () => activity.PlannedQuantity);
        builder.CloseElement();
        builder.AddMarkupContent(139, "\n    ");

        builder.OpenElement(140, "label");
        builder.AddContent(141, "Actual quantity ");
        AddBoundInput<InputNumber<decimal>, decimal>(builder, 142, activity.ActualQuantity,
            EventCallback.Factory.Create<decimal>(this, value => activity.ActualQuantity = value),
            () => activity.ActualQuantity);
        builder.CloseElement();
        builder.AddMarkupContent(146, "\n    ");

        builder.OpenElement(147, "label");
        builder.AddContent(148, "Unit of measure ");
        AddBoundInput<InputText, string?>(builder, 149, activity.UnitOfMeasure,
            EventCallback.Factory.Create<string?>(this, value => activity.UnitOfMeasure = value!),
            () => activity.UnitOfMeasure);
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n    ");

        builder.OpenElement(154, "label");
        builder.AddContent(155, "Responsible party ");
        AddBoundInput<InputText, string?>(builder, 156, activity.ResponsibleParty,
            EventCallback.Factory.Create<string?>(this, value => activity.ResponsibleParty = value!),
            () => activity.ResponsibleParty);
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n    ");

        builder.OpenElement(161, "label");
        builder.AddAttribute(162, "class", "full");
        builder.AddContent(163, "Notes ");
        AddBoundInput<InputTextArea, string?>(builder, 164, activity.Notes,
            EventCallback.Factory.Create<string?>(this, value => activity.Notes = value),
            () => activity.Notes);
        builder.CloseElement();
        builder.AddMarkupContent(168, "\n    ");

        // Cancel is a plain link to the activity list, so it leaves without validating or saving.
        builder.AddMarkupContent(169, "<div class=\"form-actions\"><button type=\"submit\">Save activity</button><a class=\"button secondary\" href=\"activities\">Cancel</a></div>");
        // errorMessage is set only in SaveAsync's catch, so this paragraph appears after a failed
        // save.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(170, "p");
            builder.AddAttribute(171, "class", "error-state full");
            builder.AddContent(172, errorMessage);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Opens the input component and sets its parameters at sequence+1 through sequence+4, so each
    /// call occupies five numbers: the project select at 18 uses 18–22, and its option fragment
    /// starts at 23. ValueExpression lets the input find its field's validation messages and state
    /// in the EditContext. The InputBase&lt;TValue&gt; constraint keeps component and value type
    /// matched.
    /// </summary>
    private static void AddBoundInput<TInput, TValue>(
        RenderTreeBuilder builder,
        int sequence,
        TValue value,
        EventCallback<TValue> valueChanged,
        Expression<Func<TValue>> valueExpression,
        RenderFragment? childContent = null)
        where TInput : InputBase<TValue>
    {
        builder.OpenComponent<TInput>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ValueChanged", valueChanged);
        builder.AddComponentParameter(sequence + 3, "ValueExpression", valueExpression);
        // Checkbox, text, number and date inputs pass no child content, so ChildContent is set
        // only for the selects.
        if (childContent is not null)
            builder.AddComponentParameter(sequence + 4, "ChildContent", childContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once when the component initializes; all three queries share one context that is
    /// disposed when the method ends.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.OrderBy(p => p.ProjectNumber).ToListAsync();
        // Elevation and Building are eagerly included because ProjectZones and the zone option
        // labels read through them.
        zones = await db.Zones
            .Include(z => z.Elevation)
            .ThenInclude(e => e!.Building)
            .OrderBy(z => z.Name)
            .ToListAsync();
        // Archived nodes are excluded here, so they can be neither listed nor preselected from the
        // query string.
        wbsNodes = await db.ProjectWbsNodes
            .Where(node => !node.IsArchived)
            .OrderBy(node => node.Code)
            .ToListAsync();

        // Example: projectId=5 and wbsNodeId=12 select project 5, and keep node 12 only if loaded
        // node 12 has ProjectId 5; otherwise WbsNodeId stays null. Without a projectId the WBS
        // parameter is ignored and the preview stays "Auto".
        if (ProjectId is > 0)
        {
            activity.ProjectId = ProjectId.Value;
            if (WbsNodeId is > 0 && wbsNodes.Any(node => node.Id == WbsNodeId.Value && node.ProjectId == activity.ProjectId))
                activity.WbsNodeId = WbsNodeId.Value;
            nextActivityIdPreview = await ActivityService.PreviewNextActivityIdAsync(activity.ProjectId);
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // Copies the model field by field; ActivityCode is sent only when manual entry is on,
            // and is null otherwise even if text was typed before the box was unchecked.
            var request = new FacadeActivityRequest
            {
                ProjectId = activity.ProjectId,
                ZoneId = activity.ZoneId,
                WbsNodeId = activity.WbsNodeId,
                ActivityCode = manualActivityId ? activity.ActivityCode : null,
                Name = activity.Name,
                ActivityType = activity.ActivityType,
                Status = activity.Status,
                PlannedStartDate = activity.PlannedStartDate,
                PlannedFinishDate = activity.PlannedFinishDate,
                ActualStartDate = activity.ActualStartDate,
                ActualFinishDate = activity.ActualFinishDate,
                PlannedQuantity = activity.PlannedQuantity,
                ActualQuantity = activity.ActualQuantity,
                UnitOfMeasure = activity.UnitOfMeasure,
                ResponsibleParty = activity.ResponsibleParty,
                Notes = activity.Notes
            };

            // Navigation happens only after CreateAsync completes. An InvalidOperationException
            // skips it and shows the message; other exception types are not caught here.
            await ActivityService.CreateAsync(request);
            // The relative "activities" resolves against the app's base URI.
            Navigation.NavigateTo("activities");
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Zone and WBS are cleared because earlier choices may belong to another project and would no
    /// longer appear in the filtered lists. The preview is then fetched for the new project.
    /// </summary>
    private async Task ProjectChangedAsync()
    {
        activity.ZoneId = null;
        activity.WbsNodeId = null;
        nextActivityIdPreview = await ActivityService.PreviewNextActivityIdAsync(activity.ProjectId);
    }

    /// <summary>
    /// Example: code "1.2" and name "Cladding" give "1.2 - Cladding".
    /// </summary>
    private static string WbsLabel(ProjectWbsNode node)
    {
        return $"{node.Code} - {node.Name}";
    }

    /// <summary>
    /// Holds the validation rules that DataAnnotationsValidator checks before OnValidSubmit.
    /// </summary>
    private sealed class CreateActivityForm
    {
        /// <summary>
        /// 0 is the form's unselected value, so a lower bound of 1 forces a real project.
        /// </summary>
        [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
        public int ProjectId { get; set; }
        public int? ZoneId { get; set; }
        public int? WbsNodeId { get; set; }
        /// <summary>
        /// The length limit is checked on every submit, even when manual entry is off and the code
        /// is not sent.
        /// </summary>
        [StringLength(50)]
        public string? ActivityCode { get; set; }
        [Required]
        [StringLength(200)]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Installation is the default type; Status starts at the enum's default value.
        /// </summary>
        public ActivityType ActivityType { get; set; } = ActivityType.Installation;
        public ActivityStatus Status { get; set; }
        public DateOnly PlannedStartDate { get; set; }
        public DateOnly PlannedFinishDate { get; set; }
        public DateOnly? ActualStartDate { get; set; }
        public DateOnly? ActualFinishDate { get; set; }
        [Range(0, 999999999, ErrorMessage = "Planned quantity cannot be negative.")]
        public decimal PlannedQuantity { get; set; }
        [Range(0, 999999999, ErrorMessage = "Actual quantity cannot be negative.")]
        public decimal ActualQuantity { get; set; }
        /// <summary>
        /// Required rejects empty and whitespace-only text, so the m2 default must not be cleared.
        /// </summary>
        [Required]
        [StringLength(50)]
        public string UnitOfMeasure { get; set; } = string.Empty;
        [Required]
        [StringLength(150)]
        public string ResponsibleParty { get; set; } = string.Empty;
        [StringLength(2000)]
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Nested and private, so it applies only to this page.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
