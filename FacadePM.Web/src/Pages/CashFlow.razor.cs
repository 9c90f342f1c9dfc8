/*
 * Serves the /cash-flow page as a Blazor component whose whole UI is built in code, with two
 * forms, a filter bar and a table of forecast rows. LoadAsync is the one read path: it seeds
 * filters from query parameters, opens a short-lived DbContext and refills the project list and
 * the filtered rows the render reads. Every handler (save, generate, archive, reset) changes data
 * or filter fields and then calls LoadAsync, so the table always reflects the database after an
 * action. The render helpers AddEditForm, AddLabel, AddCheckbox and AddInput wrap output in
 * regions so each can number its frames from zero, and they wire two-way binding by hand against
 * the item, generationOptions and filter fields.
 */
using System.Linq.Expressions;
using FacadePM.Application.Commercial;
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
/// Maps the component to /cash-flow and applies interactive server rendering through the nested
/// attribute class at the bottom, so event handlers run over the live circuit.
/// </summary>
[Route("/cash-flow")]
[CashFlow.InteractiveServerRenderMode]
public class CashFlow : ComponentBase
{
    [Inject] private CashFlowForecastGenerationService ForecastGenerationService { get; set; } = null!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;
    /// <summary>
    /// Model bound to the manual entry form; SaveAsync hands this instance to a DbContext and then
    /// replaces it with a fresh one, so the next save inserts a new row rather than reusing the
    /// saved entity.
    /// </summary>
    private CashFlowForecast item = NewItem();
    /// <summary>
    /// Kept across generations, so the user's project, window and flags stay filled in after each
    /// run; ResetFiltersAsync does not touch it.
    /// </summary>
    private CashFlowForecastGenerationOptions generationOptions = NewGenerationOptions();
    private List<Project> projects = [];
    private List<CashFlowForecast> items = [];
    private string? generationMessage;
    /// <summary>
    /// Preview of what the service proposed for the last run; it is emptied when generation fails
    /// so the preview table disappears.
    /// </summary>
    private IReadOnlyList<CashFlowForecastSuggestion> generatedSuggestions = [];
    private string? searchText;
    /// <summary>
    /// Zero means no project filter; it matches the "0" option value emitted by ProjectOptions.
    /// </summary>
    private int projectId;
    /// <summary>
    /// Empty means all types; LoadAsync only filters when Enum.TryParse succeeds on this text.
    /// </summary>
    private string typeFilter = string.Empty;
    private string? sourceFilter;
    private bool showArchived;
    private readonly CashFlowType[] types = Enum.GetValues<CashFlowType>();

    /// <summary>
    /// The three query parameters are read once by LoadAsync and set to null after use, so they
    /// only seed the initial state.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    [SupplyParameterFromQuery(Name = "type")]
    public string? Type { get; set; }

    /// <summary>
    /// The value "dashboard" is never copied into the source filter (see LoadAsync).
    /// </summary>
    [SupplyParameterFromQuery(Name = "source")]
    public string? Source { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals, and loop bodies reuse the same numbers on every
    /// iteration, which lets the diff match rows between renders; helper calls take one outer
    /// number and restart at zero inside their own region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment title = content => content.AddContent(0, "Cash Flow");
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, nameof(PageTitle.ChildContent), title);
        builder.CloseComponent();

        builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Cash flow</h1><p>Simple forecast rows for cash-in, cash-out, and net position.</p></div></header>");

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "summary-panel");
        builder.AddMarkupContent(5, "<h2>Generate from schedule</h2>");
        // The generation form lives inside the summary-panel section opened just above, which is
        // closed only after the optional message and preview table.
        AddEditForm(builder, 6, generationOptions, GenerateForecastAsync, "generate-cash-flow", BuildGenerationFields);

        if (!string.IsNullOrWhiteSpace(generationMessage))
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "success-message");
            builder.AddContent(9, generationMessage);
            builder.CloseElement();
        }

        if (generatedSuggestions.Count > 0)
        {
            builder.OpenElement(10, "table");
            builder.AddAttribute(11, "class", "data-table");
            builder.AddMarkupContent(12, "<thead><tr><th>Type</th><th>Forecast date</th><th>Description</th><th>Amount</th><th>Warning</th></tr></thead>");
            builder.OpenElement(13, "tbody");
            foreach (var suggestion in generatedSuggestions)
            {
                builder.OpenElement(14, "tr");
                AddCell(builder, 15, suggestion.CashFlowType);
                AddCell(builder, 16, suggestion.ForecastDate);
                AddCell(builder, 17, suggestion.Description);
                // "C0" formats as currency in the current culture with no decimal places, so
                // 1234.56 shows as 1,235 with the culture's currency symbol.
                AddCell(builder, 18, suggestion.ForecastAmount.ToString("C0"));
                AddCell(builder, 19, suggestion.WarningMessage ?? "-");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The manual entry form is rendered between the two panels, outside both sections.
        AddEditForm(builder, 20, item, SaveAsync, "create-cash-flow", BuildItemFields);

        builder.OpenElement(21, "section");
        builder.AddAttribute(22, "class", "summary-panel");
        builder.AddMarkupContent(23, "<h2>Forecast rows</h2>");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "form-panel");
        // These filter inputs are not inside an EditForm and only write to the fields; the query
        // runs when Apply calls LoadAsync.
        AddLabel(builder, 26, null, "Search ", input => AddInput<InputText, string?>(input, 0, searchText, value => searchText = value, () => searchText));
        AddLabel(builder, 27, null, "Project ", input => AddInput<InputSelect<int>, int>(input, 0, projectId, value => projectId = value, () => projectId, ProjectOptions("All projects")));
        AddLabel(builder, 28, null, "Type ", input => AddInput<InputSelect<string>, string>(input, 0, typeFilter, value => typeFilter = value, () => typeFilter, TypeOptions(true)));
        AddLabel(builder, 29, null, "Source ", input => AddInput<InputText, string?>(input, 0, sourceFilter, value => sourceFilter = value, () => sourceFilter));
        AddCheckbox(builder, 30, "checkbox-label", showArchived, value => showArchived = value, () => showArchived, " Show archived");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "form-actions");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(36, "Apply");
        builder.CloseElement();
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "secondary-button");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(41, "Reset");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown both when no rows exist and when the current filters exclude every row.
        if (items.Count == 0)
        {
            builder.AddMarkupContent(42, "<p class=\"empty-state\">No cash-flow forecast rows yet.</p>");
        }
        else
        {
            builder.OpenElement(43, "table");
            builder.AddAttribute(44, "class", "data-table");
            builder.AddMarkupContent(45, "<thead><tr><th>Project</th><th>Period</th><th>Forecast date</th><th>Type</th><th>Description</th><th>Forecast</th><th>Actual</th><th>Source</th><th></th></tr></thead>");
            builder.OpenElement(46, "tbody");
            foreach (var row in items)
            {
                builder.OpenElement(47, "tr");
                // Project may be null, in which case the cell is left empty.
                AddCell(builder, 48, row.Project?.ProjectNumber);
                builder.OpenElement(49, "td");
                builder.AddContent(50, row.PeriodStart);
                builder.AddContent(51, " to ");
                builder.AddContent(52, row.PeriodEnd);
                builder.CloseElement();
                AddCell(builder, 53, row.ForecastDate);
                AddCell(builder, 54, row.CashFlowType);
                builder.OpenElement(55, "td");
                builder.AddContent(56, row.Description);
                builder.AddContent(57, " ");
                builder.AddContent(58, row.IsArchived ? "(Archived)" : "");
                builder.CloseElement();
                AddCell(builder, 59, row.ForecastAmount.ToString("C0"));
                AddCell(builder, 60, row.ActualAmount.ToString("C0"));
                AddCell(builder, 61, SourceLabel(row.Source));
                builder.OpenElement(62, "td");
                builder.AddAttribute(63, "class", "row-actions");
                // Archived rows only appear when showArchived is on, and they get no action
                // button.
                if (!row.IsArchived)
                {
                    builder.OpenElement(64, "button");
                    builder.AddAttribute(65, "type", "button");
                    builder.AddAttribute(66, "class", "secondary-button");
                    // The foreach variable is fresh on each iteration, so each button's closure
                    // captures its own row.Id.
                    builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveAsync(row.Id)));
                    builder.AddContent(68, "Archive");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Fields for the generation form, bound straight to generationOptions so values survive
    /// re-renders and later runs.
    /// </summary>
    private void BuildGenerationFields(RenderTreeBuilder builder)
    {
        AddLabel(builder, 0, null, "Project ", input => AddInput<InputSelect<int>, int>(input, 0, generationOptions.ProjectId, value => generationOptions.ProjectId = value, () => generationOptions.ProjectId, ProjectOptions("Select project")));
        AddLabel(builder, 1, null, "Period start ", input => AddInput<InputDate<DateOnly>, DateOnly>(input, 0, generationOptions.PeriodStart, value => generationOptions.PeriodStart = value, () => generationOptions.PeriodStart));
        AddLabel(builder, 2, null, "Period end ", input => AddInput<InputDate<DateOnly>, DateOnly>(input, 0, generationOptions.PeriodEnd, value => generationOptions.PeriodEnd = value, () => generationOptions.PeriodEnd));
        AddLabel(builder, 3, null, "Payment lag days ", input => AddInput<InputNumber<int>, int>(input, 0, generationOptions.PaymentLagDays, value => generationOptions.PaymentLagDays = value, () => generationOptions.PaymentLagDays));
        AddCheckbox(builder, 4, "checkbox-label", generationOptions.IncludeRevenue, value => generationOptions.IncludeRevenue = value, () => generationOptions.IncludeRevenue, " Include revenue");
        AddCheckbox(builder, 5, "checkbox-label", generationOptions.IncludeCosts, value => generationOptions.IncludeCosts = value, () => generationOptions.IncludeCosts, " Include costs");
        AddCheckbox(builder, 6, "checkbox-label full", generationOptions.ReplaceExistingAutoGeneratedRows, value => generationOptions.ReplaceExistingAutoGeneratedRows = value, () => generationOptions.ReplaceExistingAutoGeneratedRows, " Replace existing auto-generated rows");
        builder.AddMarkupContent(7, "<div class=\"form-actions\"><button type=\"submit\">Generate forecast rows</button></div>");
    }

    /// <summary>
    /// Fields for the manual row form, each bound to a property of item; the project list comes
    /// from the non-archived projects LoadAsync fetched.
    /// </summary>
    private void BuildItemFields(RenderTreeBuilder builder)
    {
        AddLabel(builder, 0, null, "Project ", input => AddInput<InputSelect<int>, int>(input, 0, item.ProjectId, value => item.ProjectId = value, () => item.ProjectId, ProjectOptions("Select project")));
        AddLabel(builder, 1, null, "Type ", input => AddInput<InputSelect<CashFlowType>, CashFlowType>(input, 0, item.CashFlowType, value => item.CashFlowType = value, () => item.CashFlowType, TypeOptions(false)));
        AddLabel(builder, 2, null, "Forecast date ", input => AddInput<InputDate<DateOnly>, DateOnly>(input, 0, item.ForecastDate, value => item.ForecastDate = value, () => item.ForecastDate));
        AddLabel(builder, 3, null, "Period start ", input => AddInput<InputDate<DateOnly>, DateOnly>(input, 0, item.PeriodStart, value => item.PeriodStart = value, () => item.PeriodStart));
        AddLabel(builder, 4, null, "Period end ", input => AddInput<InputDate<DateOnly>, DateOnly>(input, 0, item.PeriodEnd, value => item.PeriodEnd = value, () => item.PeriodEnd));
        AddLabel(builder, 5, null, "Forecast amount ", input => AddInput<InputNumber<decimal>, decimal>(input, 0, item.ForecastAmount, value => item.ForecastAmount = value, () => item.ForecastAmount));
        AddLabel(builder, 6, null, "Actual amount ", input => AddInput<InputNumber<decimal>, decimal>(input, 0, item.ActualAmount, value => item.ActualAmount = value, () => item.ActualAmount));
        AddLabel(builder, 7, null, "Source ", input => AddInput<InputText, string?>(input, 0, item.Source, value => item.Source = value, () => item.Source));
        AddLabel(builder, 8, "full", "Description ", input => AddInput<InputText, string?>(input, 0, item.Description, value => item.Description = value!, () => item.Description));
        AddLabel(builder, 9, "full", "Notes ", input => AddInput<InputTextArea, string?>(input, 0, item.Notes, value => item.Notes = value, () => item.Notes));
        builder.AddMarkupContent(10, "<div class=\"form-actions\"><button type=\"submit\">Save forecast item</button></div>");
    }

    /// <summary>
    /// Builds an EditForm whose child content adds data-annotation validation, a validation summary
    /// and the given fields; the EditContext argument is ignored. OnValidSubmit means the handler
    /// only runs once the model passes validation. Each form passes its own FormName so the two
    /// forms on the page stay distinct.
    /// </summary>
    private void AddEditForm(RenderTreeBuilder builder, int sequence, object model, Func<Task> onValidSubmit, string formName, RenderFragment fields)
    {
        RenderFragment<EditContext> childContent = _ => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(0);
            form.CloseComponent();
            form.OpenComponent<ValidationSummary>(1);
            form.AddComponentParameter(2, "class", "validation-summary");
            form.CloseComponent();
            form.AddContent(3, fields);
        };

        builder.OpenRegion(sequence);
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, nameof(EditForm.Model), model);
        builder.AddComponentParameter(2, nameof(EditForm.OnValidSubmit), EventCallback.Factory.Create<EditContext>(this, onValidSubmit));
        builder.AddComponentParameter(3, nameof(EditForm.FormName), formName);
        builder.AddComponentParameter(4, "class", "form-panel");
        builder.AddComponentParameter(5, nameof(EditForm.ChildContent), childContent);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the input fragment in a label after its text, so clicking the text focuses the input;
    /// the class attribute is left out when cssClass is null.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string? cssClass, string text, RenderFragment input)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }

        builder.AddContent(2, text);
        builder.AddContent(3, input);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Places the checkbox before its text inside one label so clicking the text toggles it; the
    /// binding goes through AddInput like every other field.
    /// </summary>
    private void AddCheckbox(RenderTreeBuilder builder, int sequence, string cssClass, bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", cssClass);
        AddInput<InputCheckbox, bool>(builder, 2, value, setValue, valueExpression);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddInput<TInput, TValue>(RenderTreeBuilder builder, int sequence, TValue value, Action<TValue> setValue, Expression<Func<TValue>> valueExpression, RenderFragment? childContent = null)
        where TInput : InputBase<TValue>
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TInput>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
        builder.AddComponentParameter(3, "ValueExpression", valueExpression);
        if (childContent is not null)
        {
            builder.AddComponentParameter(4, "ChildContent", childContent);
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits one cell using sequence for the td and sequence + 1 for its content; null content
    /// renders an empty cell.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, object? content)
    {
        builder.OpenElement(sequence, "td");
        builder.AddContent(sequence + 1, content);
        builder.CloseElement();
    }

    /// <summary>
    /// The first option has value "0", which binds to a ProjectId of zero and so means no project
    /// chosen or all projects; the rest list the projects loaded by LoadAsync, shown as number and
    /// name.
    /// </summary>
    private RenderFragment ProjectOptions(string emptyLabel) => builder =>
    {
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", "0");
        builder.AddContent(2, emptyLabel);
        builder.CloseElement();
        foreach (var project in projects)
        {
            builder.OpenElement(3, "option");
            builder.AddAttribute(4, "value", project.Id);
            builder.AddContent(5, project.ProjectNumber);
            builder.AddContent(6, " - ");
            builder.AddContent(7, project.Name);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// The "All types" option has an empty value, which sets typeFilter to an empty string; each
    /// enum value serves as both option value and text.
    /// </summary>
    private RenderFragment TypeOptions(bool includeAll) => builder =>
    {
        if (includeAll)
        {
            builder.AddMarkupContent(0, "<option value>All types</option>");
        }

        foreach (var cashFlowType in types)
        {
            builder.OpenElement(1, "option");
            builder.AddAttribute(2, "value", cashFlowType);
            builder.AddContent(3, cashFlowType);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Loads the project list and rows before the first interactive render, consuming any query
    /// parameters.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // Query parameters seed the filters and defaults once, while the matching field is still
        // unset (projectId 0, typeFilter blank), and are then cleared. Without this, every Apply
        // or Save would snap the user's choice back to the URL value. ResetFiltersAsync clears the
        // parameters so a reset stays reset.
        if (ProjectId.HasValue && projectId == 0)
        {
            projectId = ProjectId.Value;
            generationOptions.ProjectId = ProjectId.Value;
            item.ProjectId = ProjectId.Value;
            ProjectId = null;
        }

        if (!string.IsNullOrWhiteSpace(Type) && string.IsNullOrWhiteSpace(typeFilter))
        {
            typeFilter = Type;
            Type = null;
        }

        // A "dashboard" source is neither copied into the filter nor cleared, so it never narrows
        // the list.
        if (!string.IsNullOrWhiteSpace(Source) && string.IsNullOrWhiteSpace(sourceFilter) && Source != "dashboard")
        {
            sourceFilter = Source;
            Source = null;
        }

        // A new context per call, disposed when the method returns; Include loads each row's
        // Project so the table can show its number.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects.Where(p => !p.IsArchived).OrderBy(p => p.ProjectNumber).ToListAsync();
        var query = db.CashFlowForecasts.Include(x => x.Project).AsQueryable();

        if (!showArchived) query = query.Where(x => !x.IsArchived);
        if (projectId > 0) query = query.Where(x => x.ProjectId == projectId);
        // An empty filter fails to parse, so no type condition is added; TryParse is
        // case-sensitive here and also accepts numeric text such as "1".
        if (Enum.TryParse<CashFlowType>(typeFilter, out var type)) query = query.Where(x => x.CashFlowType == type);

        if (!string.IsNullOrWhiteSpace(sourceFilter))
        {
            var source = sourceFilter.Trim();
            // Rows with no Source are excluded whenever a source filter is set; the trimmed text
            // is matched as a substring.
            query = query.Where(x => x.Source != null && x.Source.Contains(source));
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var term = searchText.Trim();
            // A term matches on either the description or the notes; rows with null notes can
            // still match on the description.
            query = query.Where(x => x.Description.Contains(term) || (x.Notes != null && x.Notes.Contains(term)));
        }

        // Rows come back ordered by period start, then forecast date, and all filters above
        // combine with AND.
        items = await query.OrderBy(x => x.PeriodStart).ThenBy(x => x.ForecastDate).ToListAsync();
    }

    /// <summary>
    /// Runs only after the form validates. The new row is added and saved in a short-lived context,
    /// then the form gets a fresh default item, whose ProjectId is zero again since the query
    /// parameter was already consumed, and the list reloads.
    /// </summary>
    private async Task SaveAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        db.CashFlowForecasts.Add(item);
        await db.SaveChangesAsync();
        item = NewItem();
        await LoadAsync();
    }

    /// <summary>
    /// Calls the service twice: first for the suggestions shown in the preview table, then to
    /// produce the rows whose count is reported. An InvalidOperationException becomes the on-page
    /// message; other exceptions are not caught here.
    /// </summary>
    private async Task GenerateForecastAsync()
    {
        try
        {
            generatedSuggestions = await ForecastGenerationService.GenerateSuggestionsAsync(generationOptions);
            var rows = await ForecastGenerationService.GenerateForecastRowsAsync(generationOptions);
            generationMessage = $"Generated {rows.Count} auto forecast row(s). Manual rows were preserved.";
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            generationMessage = ex.Message;
            // Clearing the preview hides the suggestions table so a failed run does not show stale
            // proposals next to the error.
            generatedSuggestions = [];
        }
    }

    /// <summary>
    /// Archives instead of deleting: it flags the row and stamps the time in UTC. An id with no
    /// matching row is ignored, and the list reloads either way.
    /// </summary>
    private async Task ArchiveAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        var row = await db.CashFlowForecasts.FindAsync(id);
        if (row is not null)
        {
            row.IsArchived = true;
            row.ArchivedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        await LoadAsync();
    }

    /// <summary>
    /// The query-parameter properties are cleared too, so LoadAsync cannot seed the filters again
    /// from the URL values. The two forms keep their current values.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        searchText = null;
        projectId = 0;
        typeFilter = string.Empty;
        sourceFilter = null;
        ProjectId = null;
        Type = null;
        Source = null;
        showArchived = false;
        await LoadAsync();
    }

    /// <summary>
    /// Defaults for a new manual row: forecast date and period start today, period end one calendar
    /// month later. AddMonths clamps to the last day of a shorter month, so a start on the 31st
    /// ends on the 30th, or on the 28th or 29th of February.
    /// </summary>
    private static CashFlowForecast NewItem() => new()
    {
        ForecastDate = DateOnly.FromDateTime(DateTime.Today),
        PeriodStart = DateOnly.FromDateTime(DateTime.Today),
        PeriodEnd = DateOnly.FromDateTime(DateTime.Today.AddMonths(1)),
        Description = "Forecast item"
    };

    private static CashFlowForecastGenerationOptions NewGenerationOptions() => new()
    {
        PeriodStart = DateOnly.FromDateTime(DateTime.Today),
        PeriodEnd = DateOnly.FromDateTime(DateTime.Today.AddMonths(3)),
        PaymentLagDays = 30,
        IncludeRevenue = true,
        IncludeCosts = true,
        ReplaceExistingAutoGeneratedRows = true
    };

    private static string SourceLabel(string? source) => source switch
    {
        "AutoScheduleForecast" => "Auto-generated",
        null => "Manual",
        _ => source
    };

    /// <summary>
    /// Attribute applied to the page above, setting RenderMode.InteractiveServer as the component's
    /// render mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
