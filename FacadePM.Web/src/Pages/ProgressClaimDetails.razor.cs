/*
 * Shows one progress claim, chosen by the route id, as an interactive server-rendered page: its
 * header, money totals, suggested claim lines, a form for a manual line and the lines already on
 * the claim. LoadAsync fills every field the page reads: the claim with its project and lines, the
 * project's budget items and activities for dropdowns and labels, and suggestions only when the
 * claim is Draft. Adding a line by hand or from a suggestion writes through a short-lived
 * DbContext and then calls LoadAsync again, so the page shows what the database now holds. The
 * Draft status decides whether the suggestion actions and the entry form are offered at all.
 */
using FacadePM.Application.Commercial;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ProgressClaimStatus = FacadePM.Domain.Enums.ClaimStatus;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// The int constraint means only numeric ids reach this page. Other paths do not match this route.
/// </summary>
[Route("/progress-claims/{Id:int}")]
[ProgressClaimDetails.InteractiveServerRenderMode]
public class ProgressClaimDetails : ComponentBase
{
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Used by LoadAsync and RefreshSuggestionsAsync to compute suggestions, and by
    /// AddSuggestionAsync to turn one suggestion into a claim line.
    /// </summary>
    [Inject] private ProgressClaimSuggestionService SuggestionService { get; set; } = null!;
    /// <summary>
    /// Each operation creates and disposes its own context. No context is shared between events on
    /// the long-lived circuit.
    /// </summary>
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// Null until LoadAsync finishes, and also when no claim has this id. The first render, before
    /// loading completes, therefore shows the not-found text briefly.
    /// </summary>
    private ProgressClaim? claim;
    /// <summary>
    /// The model bound to the entry form. SaveLineAsync swaps in a new instance after saving, which
    /// clears the form and restores the m2 default unit.
    /// </summary>
    private ProgressClaimLine line = new() { UnitOfMeasure = "m2" };
    private List<BudgetItem> budgetItems = [];
    private List<FacadeActivity> activities = [];
    /// <summary>
    /// Stays empty for non-draft claims. IgnoreSuggestion only filters this in-memory list, so
    /// ignored rows return on the next load or recalculation.
    /// </summary>
    private IReadOnlyList<ProgressClaimLineSuggestion> suggestions = [];
    /// <summary>
    /// Feedback text shared by saving, adding and refreshing. It can also hold an exception
    /// message, which is shown with the same success styling.
    /// </summary>
    private string? suggestionMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Claim Details")));
        builder.CloseComponent();

        // Nothing past this point is safe to render without a claim, so the method stops after the
        // title.
        if (claim is null)
        {
            builder.AddMarkupContent(3, "<p class=\"empty-state\">Progress claim not found.</p>");
            return;
        }

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "page-header");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, claim.ClaimNumber);
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, claim.Project?.ProjectNumber);
        builder.AddMarkupContent(11, " · ");
        // The casts pick the object overload of AddContent, so enums, numbers and dates render
        // through their ToString. A null date renders as nothing.
        builder.AddContent(12, (object)claim.Status);
        builder.AddMarkupContent(13, " · ");
        builder.AddContent(14, (object?)claim.ClaimPeriodStart);
        builder.AddContent(15, " to ");
        builder.AddContent(16, (object?)claim.ClaimPeriodEnd);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "section");
        builder.AddAttribute(18, "class", "metric-grid");
        // Each metric gets its own outer sequence number. AddMetric wraps its inner numbering in a
        // region.
        AddMetric(builder, 19, "Gross", claim.GrossClaimAmount);
        AddMetric(builder, 20, "Net", claim.NetClaimAmount);
        AddMetric(builder, 21, "Certified", claim.CertifiedAmount);
        // Outstanding is not a stored field here. It is computed by the entity on every render.
        AddMetric(builder, 22, "Outstanding", claim.CalculateOutstandingAmount());
        builder.CloseElement();

        builder.OpenElement(23, "section");
        builder.AddAttribute(24, "class", "summary-panel");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "section-heading");
        builder.AddMarkupContent(27, "<h2>Suggested claim lines</h2>");
        if (claim.Status == ProgressClaimStatus.Draft)
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "secondary-button");
            // Creating the callback with this as receiver makes the component re-render once the
            // returned task completes. The refreshed suggestions then appear without an explicit
            // StateHasChanged.
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshSuggestionsAsync));
            builder.AddContent(32, "Recalculate suggestions");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(suggestionMessage))
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "success-message");
            builder.AddContent(35, suggestionMessage);
            builder.CloseElement();
        }

        if (claim.Status != ProgressClaimStatus.Draft)
        {
            builder.AddMarkupContent(36, "<p class=\"empty-state\">Suggestions are review-only and can only be added to draft claims.</p>");
        }
        else if (suggestions.Count == 0)
        {
            builder.AddMarkupContent(37, "<p class=\"empty-state\">No activity progress is currently available to claim.</p>");
        }
        else
        {
            builder.OpenElement(38, "table");
            builder.AddAttribute(39, "class", "data-table");
            builder.AddMarkupContent(40, "<thead><tr><th>Activity</th><th>Budget</th><th>Previous qty</th><th>Current qty</th><th>Rate</th><th>Suggested amount</th><th>Warning</th><th></th></tr></thead>");
            builder.OpenElement(41, "tbody");
            // Rows reuse the same sequence numbers on every iteration and have no key. The diff
            // matches rows by position, so removing one row shifts the ones after it.
            foreach (var suggestion in suggestions)
            {
                builder.OpenElement(42, "tr");
                builder.OpenElement(43, "td");
                builder.AddContent(44, ActivityLabel(suggestion.FacadeActivityId));
                builder.CloseElement();
                builder.OpenElement(45, "td");
                builder.AddContent(46, BudgetLabel(suggestion.BudgetItemId));
                builder.CloseElement();
                builder.OpenElement(47, "td");
                builder.AddContent(48, (object)suggestion.PreviousClaimedQuantity);
                builder.CloseElement();
                builder.OpenElement(49, "td");
                builder.AddContent(50, (object)suggestion.CurrentClaimableQuantity);
                builder.AddContent(51, " ");
                builder.AddContent(52, suggestion.UnitOfMeasure);
                builder.CloseElement();
                builder.OpenElement(53, "td");
                builder.AddContent(54, suggestion.Rate.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(55, "td");
                builder.AddContent(56, suggestion.CurrentClaimAmount.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(57, "td");
                builder.AddContent(58, suggestion.WarningMessage ?? "-");
                builder.CloseElement();
                builder.OpenElement(59, "td");
                builder.AddAttribute(60, "class", "row-actions");
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "type", "button");
                // C# gives each foreach iteration its own variable, so each Add or Ignore button
                // captures its own row's suggestion.
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddSuggestionAsync(suggestion)));
                builder.AddContent(64, "Add");
                builder.CloseElement();
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "type", "button");
                builder.AddAttribute(67, "class", "secondary-button");
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IgnoreSuggestion(suggestion)));
                builder.AddContent(69, "Ignore");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(70, "section");
        builder.AddAttribute(71, "class", "summary-panel");
        builder.AddMarkupContent(72, "<h2>Add claim line</h2>");
        if (claim.Status != ProgressClaimStatus.Draft)
        {
            builder.AddMarkupContent(73, "<p class=\"empty-state\">Manual claim lines can only be added while the claim is in draft.</p>");
        }
        else
        {
            builder.OpenComponent<EditForm>(74);
            builder.AddComponentParameter(75, "Model", line);
            // SaveLineAsync runs only after the DataAnnotationsValidator in BuildLineForm reports
            // no errors.
            builder.AddComponentParameter(76, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveLineAsync));
            builder.AddComponentParameter(77, "FormName", "add-claim-line");
            // Passed as a parameter because EditForm collects unmatched attributes and puts them
            // on its form element.
            builder.AddComponentParameter(78, "class", "form-panel");
            // The edit context argument is ignored. The fragment always renders BuildLineForm
            // against the component's own line field.
            builder.AddAttribute(79, "ChildContent", (RenderFragment<EditContext>)(context => BuildLineForm));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(80, "section");
        builder.AddAttribute(81, "class", "summary-panel");
        builder.AddMarkupContent(82, "<h2>Claim lines</h2>");
        if (claim.Lines.Count == 0)
        {
            builder.AddMarkupContent(83, "<p class=\"empty-state\">No claim lines yet.</p>");
        }
        else
        {
            builder.OpenElement(84, "table");
            builder.AddAttribute(85, "class", "data-table");
            builder.AddMarkupContent(86, "<thead><tr><th>Description</th><th>Budget</th><th>Activity</th><th>Current qty</th><th>Rate</th><th>Current amount</th><th>Total amount</th></tr></thead>");
            builder.OpenElement(87, "tbody");
            // Lines and their budget item and activity come from the includes in LoadAsync. A
            // missing navigation shows as an empty cell.
            foreach (var claimLine in claim.Lines)
            {
                builder.OpenElement(88, "tr");
                builder.OpenElement(89, "td");
                builder.AddContent(90, claimLine.Description);
                builder.CloseElement();
                builder.OpenElement(91, "td");
                builder.AddContent(92, claimLine.BudgetItem?.Code);
                builder.CloseElement();
                builder.OpenElement(93, "td");
                builder.AddContent(94, claimLine.FacadeActivity?.ActivityCode);
                builder.CloseElement();
                builder.OpenElement(95, "td");
                builder.AddContent(96, (object)claimLine.CurrentClaimedQuantity);
                builder.CloseElement();
                builder.OpenElement(97, "td");
                builder.AddContent(98, claimLine.Rate.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(99, "td");
                builder.AddContent(100, claimLine.CurrentClaimAmount.ToString("C0"));
                builder.CloseElement();
                builder.OpenElement(101, "td");
                builder.AddContent(102, claimLine.TotalClaimedAmount.ToString("C0"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives this helper its own sequence space. Its inner numbers 0 to 5 do not clash
    /// with the caller's numbers, even when it is called four times in a row.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, decimal amount)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "metric");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "strong");
        // C0 formats as currency in the current culture with no decimals. For example, 1234.56
        // shows as $1,235 under en-US.
        builder.AddContent(5, amount.ToString("C0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildLineForm(RenderTreeBuilder form)
    {
        // Checks the data annotations declared on ProgressClaimLine. It gates OnValidSubmit and
        // feeds the ValidationSummary below.
        form.OpenComponent<DataAnnotationsValidator>(0);
        form.CloseComponent();
        form.OpenComponent<ValidationSummary>(1);
        form.AddComponentParameter(2, "class", "validation-summary");
        form.CloseComponent();

        form.OpenElement(3, "label");
        form.AddContent(4, "Budget item ");
        form.OpenComponent<InputSelect<int?>>(5);
        // Value, ValueChanged and ValueExpression together do what @bind-Value would.
        // ValueExpression tells validation which model field the input belongs to.
        form.AddComponentParameter(6, "Value", line.BudgetItemId);
        form.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => line.BudgetItemId = value));
        form.AddComponentParameter(8, "ValueExpression", (System.Linq.Expressions.Expression<Func<int?>>)(() => line.BudgetItemId));
        form.AddComponentParameter(9, "ChildContent", (RenderFragment)(options =>
        {
            // The option with an empty value parses to null for int?, so choosing None clears
            // BudgetItemId.
            options.AddMarkupContent(0, "<option value>None</option>");
            foreach (var budgetItem in budgetItems)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", budgetItem.Id);
                options.AddContent(3, budgetItem.Code);
                options.AddContent(4, " - ");
                options.AddContent(5, budgetItem.Name);
                options.CloseElement();
            }
        }));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(10, "label");
        form.AddContent(11, "Activity ");
        form.OpenComponent<InputSelect<int?>>(12);
        form.AddComponentParameter(13, "Value", line.FacadeActivityId);
        form.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => line.FacadeActivityId = value));
        form.AddComponentParameter(15, "ValueExpression", (System.Linq.Expressions.Expression<Func<int?>>)(() => line.FacadeActivityId));
        form.AddComponentParameter(16, "ChildContent", (RenderFragment)(options =>
        {
            // Same pattern as the budget dropdown: None maps to a null FacadeActivityId. The list
            // holds only this project's activities.
            options.AddMarkupContent(0, "<option value>None</option>");
            foreach (var activity in activities)
            {
                options.OpenElement(1, "option");
                options.AddAttribute(2, "value", activity.Id);
                options.AddContent(3, activity.ActivityCode);
                options.AddContent(4, " - ");
                options.AddContent(5, activity.Name);
                options.CloseElement();
            }
        }));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(17, "label");
        form.AddAttribute(18, "class", "full");
        form.AddContent(19, "Description ");
        form.OpenComponent<InputText>(20);
        form.AddComponentParameter(21, "Value", line.Description);
        // The null-forgiving operator only silences the nullable warning. Whatever the input
        // reports is stored unchanged.
        form.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => line.Description = value!));
        form.AddComponentParameter(23, "ValueExpression", (System.Linq.Expressions.Expression<Func<string?>>)(() => line.Description));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(24, "label");
        form.AddContent(25, "Previous quantity ");
        form.OpenComponent<InputNumber<decimal>>(26);
        // The decimal is not nullable. Text that does not parse produces a validation message and
        // leaves the stored value as it was.
        form.AddComponentParameter(27, "Value", line.PreviousClaimedQuantity);
        form.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => line.PreviousClaimedQuantity = value));
        form.AddComponentParameter(29, "ValueExpression", (System.Linq.Expressions.Expression<Func<decimal>>)(() => line.PreviousClaimedQuantity));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(30, "label");
        form.AddContent(31, "Current quantity ");
        form.OpenComponent<InputNumber<decimal>>(32);
        form.AddComponentParameter(33, "Value", line.CurrentClaimedQuantity);
        form.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => line.CurrentClaimedQuantity = value));
        form.AddComponentParameter(35, "ValueExpression", (System.Linq.Expressions.Expression<Func<decimal>>)(() => line.CurrentClaimedQuantity));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(36, "label");
        form.AddContent(37, "Unit ");
        form.OpenComponent<InputText>(38);
        form.AddComponentParameter(39, "Value", line.UnitOfMeasure);
        form.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => line.UnitOfMeasure = value!));
        form.AddComponentParameter(41, "ValueExpression", (System.Linq.Expressions.Expression<Func<string?>>)(() => line.UnitOfMeasure));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(42, "label");
        form.AddContent(43, "Rate ");
        form.OpenComponent<InputNumber<decimal>>(44);
        form.AddComponentParameter(45, "Value", line.Rate);
        form.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => line.Rate = value));
        form.AddComponentParameter(47, "ValueExpression", (System.Linq.Expressions.Expression<Func<decimal>>)(() => line.Rate));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(48, "label");
        form.AddAttribute(49, "class", "full");
        form.AddContent(50, "Notes ");
        form.OpenComponent<InputTextArea>(51);
        form.AddComponentParameter(52, "Value", line.Notes);
        form.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => line.Notes = value));
        form.AddComponentParameter(54, "ValueExpression", (System.Linq.Expressions.Expression<Func<string?>>)(() => line.Notes));
        form.CloseComponent();
        form.CloseElement();

        // A plain submit button. The surrounding EditForm turns the click into validation and then
        // OnValidSubmit.
        form.AddMarkupContent(55, "<div class=\"form-actions\"><button type=\"submit\">Add line</button></div>");
    }

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // The context lives only for this call. The loaded entities stay in the component's
        // fields, detached, after it is disposed.
        await using var db = await DbFactory.CreateDbContextAsync();
        // Lines is included twice so two different ThenInclude chains can load both the budget
        // item and the activity for each line. EF merges the paths into one load.
        claim = await db.ProgressClaims
            .Include(c => c.Project)
            .Include(c => c.Lines)
            .ThenInclude(l => l.BudgetItem)
            .Include(c => c.Lines)
            .ThenInclude(l => l.FacadeActivity)
            .FirstOrDefaultAsync(c => c.Id == Id);

        if (claim is not null)
        {
            // Binds the form model to this claim so a later save gets the right foreign key.
            line.ProgressClaimId = Id;
            // Budget items and activities are filtered by the claim's project. The dropdowns and
            // the Activity and Budget labels therefore only know that project's records.
            budgetItems = await db.BudgetItems.Where(b => b.ProjectId == claim.ProjectId).OrderBy(b => b.Code).ToListAsync();
            activities = await db.FacadeActivities.Where(a => a.ProjectId == claim.ProjectId).OrderBy(a => a.ActivityCode).ToListAsync();
            // Non-draft claims skip the service call entirely and get an empty list.
            suggestions = claim.Status == ProgressClaimStatus.Draft
                ? await SuggestionService.GetSuggestionsAsync(Id)
                : [];
        }
    }

    private async Task SaveLineAsync()
    {
        // Set again because the model may be a fresh instance created after an earlier save.
        line.ProgressClaimId = Id;
        // The line's own amounts are computed before insert, so the claim totals below include
        // them.
        line.RecalculateAmounts();
        await using var db = await DbFactory.CreateDbContextAsync();
        db.ProgressClaimLines.Add(line);
        await db.SaveChangesAsync();
        // Reloads the claim with all its lines, including the new one, so the totals are
        // recomputed from stored data. The two saves are separate calls: if the second throws, the
        // line is already stored.
        var freshClaim = await db.ProgressClaims.Include(c => c.Lines).FirstAsync(c => c.Id == Id);
        freshClaim.RecalculateAmounts();
        await db.SaveChangesAsync();
        // The saved instance was tracked by a now-disposed context. A new model avoids reusing it
        // and clears the form.
        line = new ProgressClaimLine { UnitOfMeasure = "m2" };
        suggestionMessage = "Claim line added.";
        // Refreshes the claim, lines and suggestions. The message set above survives because
        // LoadAsync does not touch it.
        await LoadAsync();
    }

    private async Task RefreshSuggestionsAsync()
    {
        // Clears any earlier feedback so it does not sit above the recalculated list.
        suggestionMessage = null;
        suggestions = await SuggestionService.GetSuggestionsAsync(Id);
    }

    private async Task AddSuggestionAsync(ProgressClaimLineSuggestion suggestion)
    {
        // Only InvalidOperationException is shown to the user as text. Any other exception
        // propagates out of the event handler.
        try
        {
            await SuggestionService.AddSuggestionAsync(Id, suggestion);
            suggestionMessage = "Suggested line added for review.";
            await LoadAsync();
        }
        catch (InvalidOperationException exception)
        {
            suggestionMessage = exception.Message;
        }
    }

    /// <summary>
    /// Removes every suggestion with the same activity and budget pair. Ignoring activity 5 with
    /// budget 2 removes each such row but keeps activity 5 with budget 3. Two null ids compare as
    /// equal for int?.
    /// </summary>
    private void IgnoreSuggestion(ProgressClaimLineSuggestion suggestion)
        => suggestions = suggestions.Where(item =>
            item.FacadeActivityId != suggestion.FacadeActivityId ||
            item.BudgetItemId != suggestion.BudgetItemId).ToList();

    /// <summary>
    /// Looks the id up in the project's loaded activities. A null id, or an id outside that list,
    /// yields "-".
    /// </summary>
    private string ActivityLabel(int? activityId)
        => activities.FirstOrDefault(item => item.Id == activityId) is { } activity
            ? $"{activity.ActivityCode} - {activity.Name}"
            : "-";

    /// <summary>
    /// Same lookup against the loaded budget items. It returns "-" when the id is null or not in
    /// the project's list.
    /// </summary>
    private string BudgetLabel(int? budgetItemId)
        => budgetItems.FirstOrDefault(item => item.Id == budgetItemId) is { } budgetItem
            ? $"{budgetItem.Code} - {budgetItem.Name}"
            : "-";

    /// <summary>
    /// Lets the page declare its render mode through an attribute. Mode always returns
    /// InteractiveServer.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
