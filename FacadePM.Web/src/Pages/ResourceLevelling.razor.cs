/*
 * Renders a server-interactive page that previews resource levelling conflicts for a chosen
 * project and date window and drives a scenario through save, submit, approve, reject, supersede,
 * apply and reversal. The projects list is loaded once on initialisation. After that, Preview
 * calls LoadAsync, which calls RefreshAsync, which passes BuildFilter() to
 * ResourceLevellingService.GetConflictsAsync and stores the returned summary. Every scenario
 * action sends the page's fields to the service, records the returned messages, and then calls
 * RefreshAsync, which reticks every conflict returned. The UI is built by hand in BuildRenderTree,
 * and the helper methods wrap their output in regions so that each caller passes one sequence
 * number.
 */
using System.Linq.Expressions;
using FacadePM.Application.Resources;
using FacadePM.Domain.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The page is reachable at this path, and the nested attribute declared at the bottom of the class
/// makes it render interactively on the server.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/resource-levelling")]
[ResourceLevelling.InteractiveServerRenderMode]
public class ResourceLevelling : ComponentBase
{
    /// <summary>
    /// The enum values are read once per component instance and then enumerated on every render to
    /// build the option lists.
    /// </summary>
    private readonly ResourceDemandPeriodType[] periodTypes = Enum.GetValues<ResourceDemandPeriodType>();
    private readonly ResourceLevellingConflictSeverity[] severities = Enum.GetValues<ResourceLevellingConflictSeverity>();
    private readonly ResourceLevellingConflictType[] conflictTypes = Enum.GetValues<ResourceLevellingConflictType>();

    private List<Project> projects = new();
    /// <summary>
    /// Stays null until the first preview completes, and BuildRenderTree stops after the filter
    /// panel while it is null.
    /// </summary>
    private ResourceLevellingConflictSummary summary;
    /// <summary>
    /// Zero is the "Select project" option. BuildFilter sends it as no project filter, but the
    /// save, apply and reversal requests pass it through unchanged.
    /// </summary>
    private int projectId;
    private DateOnly dateFrom = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// The default window runs 28 days from today, and ResetAsync restores the same pair.
    /// </summary>
    private DateOnly dateTo = DateOnly.FromDateTime(DateTime.Today).AddDays(28);
    private ResourceDemandPeriodType periodType = ResourceDemandPeriodType.Weekly;
    /// <summary>
    /// The two filters are held as strings so that the empty "All" option can be bound. BuildFilter
    /// parses them back into enum values or null.
    /// </summary>
    private string severityFilter = string.Empty;
    private string conflictFilter = string.Empty;
    private string scenarioName = $"Resource levelling {DateTime.Today:yyyy-MM-dd}";
    private string actor = "Resource Planner";
    private string comments = string.Empty;
    /// <summary>
    /// Zero means no scenario is chosen, and every lifecycle button except Save Draft is disabled
    /// while it is zero.
    /// </summary>
    private int scenarioId;
    /// <summary>
    /// The confirmation flags gate the Apply and Reverse buttons and are also sent in those
    /// requests. Each flag is cleared after its action runs.
    /// </summary>
    private bool confirmApply;
    private bool confirmReversal;
    private List<string> messages = new();
    /// <summary>
    /// Holds the fingerprints of the ticked conflict rows, compared ordinally. Save Draft sends
    /// this set, and RefreshAsync replaces it.
    /// </summary>
    private HashSet<string> selectedFingerprints = new(StringComparer.Ordinal);
    /// <summary>
    /// When this is null or whitespace, the status paragraph is not rendered.
    /// </summary>
    private string statusMessage;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private ResourceLevellingService LevellingService { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are tied to code positions rather than loop iterations, so each loop reuses
    /// its own numbers on every pass. Option content and the helper regions start their numbering
    /// again at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title text is supplied as a RenderFragment through the PageTitle component's
        // ChildContent parameter.
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Resource Levelling")));
        builder.CloseComponent();

        builder.AddMarkupContent(2, "<header class=\"page-header\"><div><h1>Resource Levelling</h1><p>Controlled conflict review, scenario approval, selected-row apply and reversal. Advisory rows do not move activity dates.</p></div></header>");

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "summary-panel");
        builder.AddMarkupContent(5, "<h2>Preview filters</h2>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "form-panel");
        // Each option's value is the project Id, and the caption reads "number - name". The
        // leading option with value 0 stands for no selection.
        this.AddLabelledInput<InputSelect<int>, int>(builder, 8, "Project ", this.projectId, value => this.projectId = value, () => this.projectId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">Select project</option>");
            foreach (var project in this.projects)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", project.Id);
                options.AddContent(3, project.ProjectNumber);
                options.AddContent(4, " - ");
                options.AddContent(5, project.Name);
                options.CloseElement();
            }
        });
        this.AddLabelledInput<InputDate<DateOnly>, DateOnly>(builder, 9, "Start ", this.dateFrom, value => this.dateFrom = value, () => this.dateFrom);
        this.AddLabelledInput<InputDate<DateOnly>, DateOnly>(builder, 10, "Finish ", this.dateTo, value => this.dateTo = value, () => this.dateTo);
        this.AddLabelledInput<InputSelect<ResourceDemandPeriodType>, ResourceDemandPeriodType>(builder, 11, "Period ", this.periodType, value => this.periodType = value, () => this.periodType, options =>
        {
            foreach (var type in this.periodTypes)
            {
                options.OpenElement(0, "option");
                // The option value is the enum member, rendered as text that InputSelect binds
                // back to the enum type.
                options.AddAttribute(1, "value", type);
                options.AddContent(2, type);
                options.CloseElement();
            }
        });
        // The severity select binds a string: the enum names plus an empty value meaning All,
        // which BuildFilter turns into a null filter.
        this.AddLabelledInput<InputSelect<string>, string>(builder, 12, "Severity ", this.severityFilter, value => this.severityFilter = value, () => this.severityFilter, options =>
        {
            options.AddMarkupContent(0, "<option value=\"\">All</option>");
            foreach (var severity in this.severities)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", severity);
                options.AddContent(3, severity);
                options.CloseElement();
            }
        });
        this.AddLabelledInput<InputSelect<string>, string>(builder, 13, "Conflict ", this.conflictFilter, value => this.conflictFilter = value, () => this.conflictFilter, options =>
        {
            options.AddMarkupContent(0, "<option value=\"\">All</option>");
            foreach (var type in this.conflictTypes)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", type);
                options.AddContent(3, type);
                options.CloseElement();
            }
        });
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-actions");
        // Preview clears earlier messages before reloading. Reset also resets the filters before
        // reloading.
        this.AddButton(builder, 16, "Preview", this.LoadAsync, secondary: false, disabled: false);
        this.AddButton(builder, 17, "Reset", this.ResetAsync, secondary: true, disabled: false);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(this.statusMessage))
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "status-message");
            builder.AddContent(20, this.statusMessage);
            builder.CloseElement();
        }

        if (this.messages.Count > 0)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "validation-summary compact");
            foreach (var message in this.messages)
            {
                builder.OpenElement(23, "p");
                builder.AddContent(24, message);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The scenario panel and the conflict table both read from the summary, so nothing below
        // this point renders until a preview has run. Every element opened above is already
        // closed, so returning early leaves the tree balanced.
        if (this.summary == null)
        {
            builder.AddMarkupContent(25, "<p class=\"empty-state\">Select a project and preview resource levelling conflicts.</p>");
            return;
        }

        builder.OpenElement(26, "section");
        builder.AddAttribute(27, "class", "metric-grid");
        AddMetric(builder, 28, "Conflicts", this.summary.ConflictCount);
        AddMetric(builder, 29, "Critical / blocking", this.summary.CriticalOrBlockingCount);
        AddMetric(builder, 30, "Unresolved", this.summary.UnresolvedConflictCount);
        // Quantities are decimals formatted by Quantity, which keeps at most two decimals.
        AddMetric(builder, 31, "Overload units", Quantity(this.summary.OverloadUnits));
        AddMetric(builder, 32, "Unfilled demand", Quantity(this.summary.UnfilledDemand));
        builder.CloseElement();

        builder.OpenElement(33, "section");
        builder.AddAttribute(34, "class", "summary-panel");
        builder.AddMarkupContent(35, "<h2>Scenario control</h2>");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "form-panel");
        this.AddLabelledInput<InputText, string>(builder, 38, "Name ", this.scenarioName, value => this.scenarioName = value, () => this.scenarioName);
        this.AddLabelledInput<InputText, string>(builder, 39, "Actor ", this.actor, value => this.actor = value, () => this.actor);
        this.AddLabelledInput<InputText, string>(builder, 40, "Comments ", this.comments, value => this.comments = value, () => this.comments);
        // The scenario choices come from the current summary, so the list changes whenever
        // RefreshAsync replaces it.
        this.AddLabelledInput<InputSelect<int>, int>(builder, 41, "Scenario ", this.scenarioId, value => this.scenarioId = value, () => this.scenarioId, options =>
        {
            options.AddMarkupContent(0, "<option value=\"0\">Select scenario</option>");
            foreach (var scenario in this.summary.Scenarios)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", scenario.Id);
                options.AddContent(3, scenario.Name);
                options.AddContent(4, " (");
                options.AddContent(5, scenario.Status);
                options.AddContent(6, ")");
                options.CloseElement();
            }
        });
        this.AddCheckbox(builder, 42, " Confirm selected-row apply", this.confirmApply, value => this.confirmApply = value, () => this.confirmApply);
        this.AddCheckbox(builder, 43, " Confirm reversal", this.confirmReversal, value => this.confirmReversal = value, () => this.confirmReversal);
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "form-actions");
        // Saving a draft is disabled only when the latest preview returned no conflicts. Whether a
        // scenario action is valid for the scenario's status is left to the service.
        this.AddButton(builder, 46, "Save Draft", this.SaveScenarioAsync, secondary: false, disabled: this.summary.ConflictCount == 0);
        this.AddButton(builder, 47, "Submit", this.SubmitAsync, secondary: true, disabled: this.scenarioId <= 0);
        this.AddButton(builder, 48, "Approve", this.ApproveAsync, secondary: true, disabled: this.scenarioId <= 0);
        this.AddButton(builder, 49, "Reject", this.RejectAsync, secondary: true, disabled: this.scenarioId <= 0);
        this.AddButton(builder, 50, "Supersede", this.SupersedeAsync, secondary: true, disabled: this.scenarioId <= 0);
        // Apply needs a selected scenario and a ticked confirmation, and the same flag is sent in
        // the request.
        this.AddButton(builder, 51, "Apply selected", this.ApplyAsync, secondary: false, disabled: this.scenarioId <= 0 || !this.confirmApply);
        this.AddButton(builder, 52, "Reverse", this.ReverseAsync, secondary: true, disabled: this.scenarioId <= 0 || !this.confirmReversal);
        builder.CloseElement();
        builder.CloseElement();

        if (this.summary.Scenarios.Count > 0)
        {
            builder.OpenElement(53, "table");
            builder.AddAttribute(54, "class", "data-table compact-table");
            builder.AddMarkupContent(55, "<thead><tr><th>Scenario</th><th>Status</th><th>Created</th><th>Rows</th><th>Approved</th><th>Applied</th><th>Reversed</th></tr></thead>");
            builder.OpenElement(56, "tbody");
            foreach (var scenario in this.summary.Scenarios)
            {
                builder.OpenElement(57, "tr");
                // The selected scenario's row is highlighted. A null class value makes Blazor omit
                // the attribute.
                builder.AddAttribute(58, "class", scenario.Id == this.scenarioId ? "attention-row" : null);
                AddStackedCell(builder, 59, scenario.Name, scenario.Notes);
                AddCell(builder, 60, scenario.Status);
                // ToLocalTime converts using the time zone of the server process that runs this
                // component, not the browser's.
                AddStackedCell(builder, 61, scenario.CreatedAtUtc.ToLocalTime().ToString("g"), scenario.CreatedBy);
                AddCell(builder, 62, scenario.Rows.Count);
                AddCell(builder, 63, OptionalStamp(scenario.ReviewedAtUtc, scenario.ReviewedBy));
                AddCell(builder, 64, OptionalStamp(scenario.AppliedAtUtc, scenario.AppliedBy));
                AddCell(builder, 65, OptionalStamp(scenario.ReversedAtUtc, scenario.ReversedBy));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(66, "section");
        builder.AddAttribute(67, "class", "summary-panel");
        builder.AddMarkupContent(68, "<h2>Conflict preview</h2>");
        if (this.summary.Conflicts.Count == 0)
        {
            builder.AddMarkupContent(69, "<p class=\"empty-state\">No levelling conflicts match the current filters.</p>");
        }
        else
        {
            builder.OpenElement(70, "table");
            builder.AddAttribute(71, "class", "data-table compact-table");
            builder.AddMarkupContent(72, "<thead><tr><th></th><th>Conflict</th><th>Activity</th><th>Resource</th><th>Period</th><th>Demand</th><th>Capacity</th><th>Variance</th><th>Proposed action</th><th>Reason</th></tr></thead>");
            builder.OpenElement(73, "tbody");
            foreach (var row in this.summary.Conflicts)
            {
                // Critical and Blocking rows get the attention style. Other severities render
                // without a class.
                var isAttention = row.Severity is ResourceLevellingConflictSeverity.Critical or ResourceLevellingConflictSeverity.Blocking;
                builder.OpenElement(74, "tr");
                builder.AddAttribute(75, "class", isAttention ? "attention-row" : null);
                builder.OpenElement(76, "td");
                builder.OpenElement(77, "input");
                builder.AddAttribute(78, "type", "checkbox");
                // The checked state reflects the selection set, which RefreshAsync fills with
                // every returned row.
                builder.AddAttribute(79, "checked", this.selectedFingerprints.Contains(row.SourceFingerprint));
                // The foreach variable is a new variable on each iteration, so each handler
                // toggles the fingerprint of its own row.
                builder.AddAttribute(80, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => this.ToggleConflict(row.SourceFingerprint, args)));
                builder.CloseElement();
                builder.CloseElement();
                AddStackedCell(builder, 81, row.ConflictType, row.Severity);
                AddStackedCell(builder, 82, row.ActivityCode, row.ActivityName);
                AddCell(builder, 83, row.ResourceLabel);
                AddCell(builder, 84, $"{row.PeriodStart} to {row.PeriodEnd}");
                AddCell(builder, 85, $"{Quantity(row.Demand)} {row.UnitOfMeasure}");
                AddCell(builder, 86, Quantity(row.Capacity));
                AddCell(builder, 87, Quantity(row.Variance));
                AddStackedCell(builder, 88, row.ProposedActionType, row.ProposedResourceLabel);
                AddStackedCell(builder, 89, row.Rationale, row.Warning);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A short-lived context is created and disposed for this single query, and the projects are
    /// loaded untracked because they are only displayed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        this.projects = await db.Projects.AsNoTracking().OrderBy(item => item.ProjectNumber).ThenBy(item => item.Name).ToListAsync();
    }

    /// <summary>
    /// Clears the messages and status left by an earlier action before asking for a new preview
    /// with the current filter fields.
    /// </summary>
    private async Task LoadAsync()
    {
        this.messages.Clear();
        this.statusMessage = null;
        await this.RefreshAsync();
    }

    /// <summary>
    /// Any rows the user unticked are discarded here. For example, if 5 conflicts come back and the
    /// user unticks 2 and then approves, all 5 are ticked again afterwards.
    /// </summary>
    private async Task RefreshAsync()
    {
        var result = await this.LevellingService.GetConflictsAsync(this.BuildFilter());
        this.summary = result;
        this.selectedFingerprints = result.Conflicts.Select(item => item.SourceFingerprint).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Resets the dates, period, filters and scenario choice, but keeps the project, scenario name,
    /// actor and comments. It then reloads the preview.
    /// </summary>
    private async Task ResetAsync()
    {
        this.dateFrom = DateOnly.FromDateTime(DateTime.Today);
        this.dateTo = DateOnly.FromDateTime(DateTime.Today).AddDays(28);
        this.periodType = ResourceDemandPeriodType.Weekly;
        this.severityFilter = string.Empty;
        this.conflictFilter = string.Empty;
        this.scenarioId = 0;
        await this.LoadAsync();
    }

    /// <summary>
    /// Creates a scenario from the ticked fingerprints, together with the project, the date window,
    /// the name, the actor and the comments.
    /// </summary>
    private async Task SaveScenarioAsync()
    {
        var result = await this.LevellingService.SaveScenarioAsync(
            new ResourceLevellingScenarioRequest(this.projectId, this.dateFrom, this.dateTo, this.scenarioName, this.actor, this.selectedFingerprints, this.comments));
        // When the result carries an id, that scenario becomes the selected one, so the lifecycle
        // buttons enable after the refresh.
        await this.HandleScenarioResultAsync(result);
    }

    private async Task SubmitAsync()
    {
        // Submit, approve, reject and supersede all send the same review request. They differ only
        // in which service method is called.
        var result = await this.LevellingService.SubmitAsync(this.ReviewRequest());
        await this.HandleScenarioResultAsync(result);
    }

    private async Task ApproveAsync()
    {
        var result = await this.LevellingService.ApproveAsync(this.ReviewRequest());
        await this.HandleScenarioResultAsync(result);
    }

    private async Task RejectAsync()
    {
        var result = await this.LevellingService.RejectAsync(this.ReviewRequest());
        await this.HandleScenarioResultAsync(result);
    }

    private async Task SupersedeAsync()
    {
        var result = await this.LevellingService.SupersedeAsync(this.ReviewRequest());
        await this.HandleScenarioResultAsync(result);
    }

    private async Task ApplyAsync()
    {
        // Apply is keyed by the scenario id. The rows ticked in the conflict table are not part of
        // this request.
        var result = await this.LevellingService.ApplyAsync(
            new ResourceLevellingApplyRequest(this.projectId, this.scenarioId, this.actor, this.confirmApply, null, this.comments));
        this.messages = result.Messages.ToList();
        // For example, RowsApplied 3 and RowsSkipped 1 produce "Applied 3 row(s); skipped 1." The
        // detailed service messages stay in the messages list.
        this.statusMessage = result.Applied
            ? $"Applied {result.RowsApplied} row(s); skipped {result.RowsSkipped}."
            : "Apply did not run.";
        // Clearing the flag disables Apply again, so another run needs a fresh confirmation.
        this.confirmApply = false;
        await this.RefreshAsync();
    }

    private async Task ReverseAsync()
    {
        var result = await this.LevellingService.ReverseAsync(
            new ResourceLevellingReversalRequest(this.projectId, this.scenarioId, this.actor, this.confirmReversal, this.comments));
        this.messages = result.Messages.ToList();
        // Builds the reversal status text the same way as apply, using RowsReversed and
        // RowsSkipped.
        this.statusMessage = result.Reversed
            ? $"Reversed {result.RowsReversed} row(s); skipped {result.RowsSkipped}."
            : "Reversal did not run.";
        // Clearing the flag disables Reverse again until the box is ticked once more.
        this.confirmReversal = false;
        await this.RefreshAsync();
    }

    /// <summary>
    /// On success, the messages are joined into the status line: for example, ["Saved.", "3 rows."]
    /// becomes "Saved. 3 rows.". On failure, a fixed status is shown and the details appear in the
    /// message list.
    /// </summary>
    private async Task HandleScenarioResultAsync(ResourceLevellingScenarioSaveResult result)
    {
        this.messages = result.Messages.ToList();
        this.statusMessage = result.Succeeded ? string.Join(" ", result.Messages) : "Scenario action failed.";
        // A result without an id leaves the current scenario choice as it was.
        if (result.ScenarioId.HasValue)
        {
            this.scenarioId = result.ScenarioId.Value;
        }

        await this.RefreshAsync();
    }

    /// <summary>
    /// Builds the request used by the four review actions from the current project, scenario, actor
    /// and comments.
    /// </summary>
    private ResourceLevellingReviewRequest ReviewRequest()
    {
        return new ResourceLevellingReviewRequest(this.projectId, this.scenarioId, this.actor, this.comments);
    }

    private ResourceLevellingFilter BuildFilter()
    {
        // A project id of 0 becomes null. An empty filter string fails Enum.TryParse and becomes
        // null, while a name such as one of the listed severities parses to that enum value.
        return new ResourceLevellingFilter
        {
            ProjectId = this.projectId > 0 ? this.projectId : null,
            DateFrom = this.dateFrom,
            DateTo = this.dateTo,
            PeriodType = this.periodType,
            Severity = Enum.TryParse<ResourceLevellingConflictSeverity>(this.severityFilter, out var severity) ? severity : null,
            ConflictType = Enum.TryParse<ResourceLevellingConflictType>(this.conflictFilter, out var conflictType) ? conflictType : null,
        };
    }

    /// <summary>
    /// A checkbox change carries a bool value, whose text "True" or "False" is parsed here. A
    /// missing or unparsable value removes the fingerprint, the same as unticking.
    /// </summary>
    private void ToggleConflict(string fingerprint, ChangeEventArgs args)
    {
        // Adding a fingerprint that is already in the set or removing one that is absent does
        // nothing, so repeated events are harmless.
        if (bool.TryParse(args.Value?.ToString(), out var isSelected) && isSelected)
        {
            this.selectedFingerprints.Add(fingerprint);
            return;
        }

        this.selectedFingerprints.Remove(fingerprint);
    }

    /// <summary>
    /// The format keeps up to two decimals and drops trailing zeros, using the current culture:
    /// 12.5 gives "12.5", 3.456 gives "3.46" and 4.00 gives "4".
    /// </summary>
    private static string Quantity(decimal value)
    {
        return value.ToString("0.##");
    }

    /// <summary>
    /// Shows the local time and the actor when a timestamp exists, and "-" otherwise.
    /// </summary>
    private static string OptionalStamp(DateTime? atUtc, string by)
    {
        return atUtc.HasValue ? $"{atUtc.Value.ToLocalTime():g} {by}" : "-";
    }

    /// <summary>
    /// The region isolates the inner sequence numbers, so every call site passes a single number.
    /// The bound input is placed inside the label element, after the label text.
    /// </summary>
    private void AddLabelledInput<TInput, TValue>(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        TValue value,
        Action<TValue> setValue,
        Expression<Func<TValue>> valueExpression,
        RenderFragment childContent = null)
        where TInput : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddContent(1, label);
        this.AddBoundComponent<TInput, TValue>(builder, 2, value, setValue, valueExpression, childContent);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same layout as AddLabelledInput, except the caption follows the checkbox and the label
    /// carries the checkbox style.
    /// </summary>
    private void AddCheckbox(RenderTreeBuilder builder, int sequence, string caption, bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "checkbox-label");
        this.AddBoundComponent<InputCheckbox, bool>(builder, 2, value, setValue, valueExpression, null);
        builder.AddContent(3, caption);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddBoundComponent<TInput, TValue>(
        RenderTreeBuilder builder,
        int sequence,
        TValue value,
        Action<TValue> setValue,
        Expression<Func<TValue>> valueExpression,
        RenderFragment childContent)
        where TInput : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TInput>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
        builder.AddComponentParameter(3, "ValueExpression", valueExpression);
        // ChildContent is added only when the caller supplies one. The select inputs use it for
        // their options.
        if (childContent != null)
        {
            builder.AddComponentParameter(4, "ChildContent", childContent);
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The button type is fixed to "button", so a click never submits an enclosing form. The click
    /// callback targets this page, so the page re-renders after the awaited task completes.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string caption, Func<Task> onClick, bool secondary, bool disabled)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        if (secondary)
        {
            builder.AddAttribute(2, "class", "secondary-button");
        }

        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        // Blazor omits the disabled attribute when the value is false and renders it when the
        // value is true.
        builder.AddAttribute(4, "disabled", disabled);
        builder.AddContent(5, caption);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value is rendered through its ToString text, so callers format decimals with Quantity
    /// first.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string caption, object value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "metric");
        builder.OpenElement(2, "span");
        builder.AddContent(3, caption);
        builder.CloseElement();
        builder.OpenElement(4, "strong");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddCell(RenderTreeBuilder builder, int sequence, object value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Places the primary value on the first line and the secondary value on a muted second line. A
    /// null secondary value leaves an empty span.
    /// </summary>
    private static void AddStackedCell(RenderTreeBuilder builder, int sequence, object primary, object secondary)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, primary);
        builder.AddMarkupContent(2, "<br>");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "muted");
        builder.AddContent(5, secondary);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lets the class declare server interactivity through an attribute, which is applied on the
    /// class as ResourceLevelling.InteractiveServerRenderMode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
