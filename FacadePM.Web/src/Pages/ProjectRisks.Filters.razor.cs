using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Application.Risk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FacadePM.Web.Components.Pages;

public partial class ProjectRisks : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Probability and impact options share the 1 to 5 scale. Both review defaults of 2 fall inside
    /// it.
    /// </summary>
    private static readonly (int Value, string Label)[] ProbabilityOptions =
    [
        (1, "1 - Rare"),
        (2, "2 - Unlikely"),
        (3, "3 - Possible"),
        (4, "4 - Likely"),
        (5, "5 - Almost certain")
    ];

    private static readonly (int Value, string Label)[] ImpactOptions =
    [
        (1, "1 - Insignificant"),
        (2, "2 - Minor"),
        (3, "3 - Moderate"),
        (4, "4 - Major"),
        (5, "5 - Severe")
    ];

    private List<Project> projects = [];
    private List<ProjectWbsNode> wbsNodes = [];
    private List<FacadeActivity> activities = [];
    private IReadOnlyList<ProjectRisk> risks = [];
    /// <summary>
    /// All-zero summary, so the page can render before any data arrives.
    /// </summary>
    private ProjectRiskSummary summary = new(0, 0, 0, 0, 0, 0);
    private ProjectRisk form = NewRisk();
    private RiskTreatmentAction actionForm = new();

#if false
    private string searchText = "";
    private string statusText = "";
    private string categoryText = "";
    private int projectId;
    private bool overdueOnly;
    private bool showArchived;
#endif
    private string activeTab = "details";

    /// <summary>
    /// Enum values are read once per component instance and reused by every render of the option
    /// lists.
    /// </summary>
    private readonly RiskCategory[] categories = Enum.GetValues<RiskCategory>();
    private readonly RiskStatus[] statuses = Enum.GetValues<RiskStatus>();
    private readonly RiskTreatmentStrategy[] strategies = Enum.GetValues<RiskTreatmentStrategy>();
    private readonly RiskActionStatus[] actionStatuses = Enum.GetValues<RiskActionStatus>();
    private string detailSection = "definition";
    private string reviewer = "";
    private string reviewNote = "";
    private RiskStatus reviewStatus = RiskStatus.Open;
    private int reviewProbability = 2;
    private int reviewImpact = 2;
    private string activitySearch = "";
    private string exposureFilter = "";
    private string saveHint = "Required fields are validated when saved.";

    private Task ShowAllAsync() => ApplyMetricAsync(null);

    private Task FilterOverdueAsync() => ApplyMetricAsync(12);

    private Task UpdateRiskSearchTextAsync(string value)
    {
        searchText = value;
        return LoadAsync();
    }

    /// <summary>
    /// The chosen project goes into projectId before the project-change handler runs.
    /// </summary>
    private Task SelectProjectAsync(int value)
    {
        projectId = value;
        return ProjectFilterChangedAsync();
    }

    private void RenderProjectOptions(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position rather than per item, so Blazor's diff
        // can match the loop's elements across renders. Value 0 stands for no project selected.
        builder.AddMarkupContent(107, "<option value=\"0\">Select project</option>");
        foreach (var project in projects)
        {
            // Every option reuses sequences 108 to 112 on each pass. Renumbering per item would
            // break that matching.
            builder.OpenElement(108, "option");
            builder.AddAttribute(109, "value", project.Id);
            builder.AddContent(110, project.ProjectNumber);
            builder.AddContent(111, " - ");
            builder.AddContent(112, project.Name);
            builder.CloseElement();
        }
    }

    private Task UpdateStatusTextAsync(string value)
    {
        statusText = value;
        return LoadAsync();
    }

    private void RenderStatusOptions(RenderTreeBuilder builder)
    {
        // The bare value attribute makes this option submit an empty string, the same value
        // statusText starts with.
        builder.AddMarkupContent(121, "<option value>All</option>");
        foreach (var status in statuses)
        {
            builder.OpenElement(122, "option");
            // The enum value is boxed so the attribute and text render its name. The same string
            // comes back through the select's change handler into statusText.
            builder.AddAttribute(123, "value", (object)status);
            builder.AddContent(124, (object)status);
            builder.CloseElement();
        }
    }

    private Task UpdateCategoryTextAsync(string value)
    {
        categoryText = value;
        return LoadAsync();
    }

    private void RenderCategoryOptions(RenderTreeBuilder builder)
    {
        // An empty value stands for all categories, matching the initial categoryText.
        builder.AddMarkupContent(133, "<option value>All</option>");
        foreach (var category in categories)
        {
            builder.OpenElement(134, "option");
            builder.AddAttribute(135, "value", (object)category);
            builder.AddContent(136, (object)category);
            builder.CloseElement();
        }
    }

    private Task UpdateOverdueOnlyAsync(bool value)
    {
        overdueOnly = value;
        return LoadAsync();
    }

    private Task UpdateShowArchivedAsync(bool value)
    {
        showArchived = value;
        return LoadAsync();
    }

    private void ShowDetailsTab() => SetMainTab("details");

    private void ShowActionsTab() => SetMainTab("actions");

    private void ShowReviewsTab() => SetMainTab("reviews");
}
