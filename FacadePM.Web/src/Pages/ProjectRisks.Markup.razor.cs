using System.Linq.Expressions;
using System.Security.Claims;
using FacadePM.Application.Risk;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

[Authorize(Roles = "Administrator,ProjectManager,CommercialManager")]
[Route("/project-risks")]
[InteractiveServerRenderMode]
public partial class ProjectRisks : ComponentBase, IAsyncDisposable
{
#if false
    /// <summary>
    /// Probability values 1 to 5 are multiplied by impact, so they feed scores from 1 to 25.
    /// </summary>
    private static readonly (int Value, string Label)[] ProbabilityOptions =
    [
        (1, "1 - Remote"),
        (2, "2 - Unlikely"),
        (3, "3 - Possible"),
        (4, "4 - Likely"),
        (5, "5 - Almost certain")
    ];

    /// <summary>
    /// Impact values match the ImpactLabel text for 1 to 4. Any other value falls to Severe there.
    /// </summary>
    private static readonly (int Value, string Label)[] ImpactOptions =
    [
        (1, "1 - Insignificant"),
        (2, "2 - Minor"),
        (3, "3 - Moderate"),
        (4, "4 - Major"),
        (5, "5 - Severe")
    ];

    [Inject] private FacadePmDbContext Database { get; set; } = default!;
    [Inject] private IProjectRiskService RiskService { get; set; } = default!;
    [Inject] private IProjectRiskCalculationService CalculationService { get; set; } = default!;
    [Inject] private ILicenceGuard LicenceGuard { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    private List<ProjectRisk> risks = [];
    private ProjectRiskSummary summary = new(0, 0, 0, 0, 0, 0, 0);
    private LicenceGuardResult licence = LicenceGuardResult.Allowed("Risk Management enabled.");
    private string searchText = string.Empty;
    private string statusText = string.Empty;
    private string categoryText = string.Empty;
    private string exposureFilter = string.Empty;
    private int projectId;
    private bool overdueOnly;
    private bool showArchived;
    private bool saving;
    private bool editing;
    private string activeTab = "details";
    private string detailSection = "definition";
    private string? errorMessage;
    private string? successMessage;
    private ProjectRisk form = new();
    private ProjectRiskReviewHistory reviewForm = new();
    private RiskTreatmentAction actionForm = new();
    private int selectedActivityFilterId;
    private int activityPickerProjectId;
    private string selectedActivityCode = "No activity selected";
    private string selectedActivityName = WbsBreakdownService.ProjectRiskLevelNotation;
    private string selectedActivityWbs = string.Empty;
    private string activitySearch = string.Empty;
    private bool activityPickerOpen;
    private int reviewProbability = 1;
    private int reviewImpact = 1;
    private RiskStatus reviewStatus = RiskStatus.Open;
    private string reviewer = string.Empty;
    private string reviewNote = string.Empty;

    private RiskCategory[] categories = Enum.GetValues<RiskCategory>();
    private RiskStatus[] statuses = Enum.GetValues<RiskStatus>();
    private RiskTreatmentStrategy[] strategies = Enum.GetValues<RiskTreatmentStrategy>();
    private RiskActionStatus[] actionStatuses = Enum.GetValues<RiskActionStatus>();

    /// <summary>
    /// projectId is 0 on first render, so the first LoadAsync stops at the project check and shows
    /// the prompt to select a project.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        licence = await LicenceGuard.EvaluateAsync(LicenceFeature.RiskManagement);
        // These defaults give scores inherent 9, residual 6 and target 2, so a new form shows a
        // falling profile before any edit.
        form = new ProjectRisk
        {
            ProjectId = projectId,
            TreatmentStrategy = RiskTreatmentStrategy.Mitigate,
            InherentProbability = 3,
            InherentImpact = 3,
            ResidualProbability = 2,
            ResidualImpact = 3,
            TargetProbability = 1,
            TargetImpact = 2,
            ExposureStartDate = DateOnly.FromDateTime(DateTime.UtcNow)
        };
        // The scores are computed by the calculation service, not typed in, so they must be
        // recalculated whenever the probabilities or impacts are set directly.
        form.RecalculateScores(CalculationService);
        await LoadLookupsAsync();
        await LoadAsync();
    }

    private async Task LoadLookupsAsync()
    {
    }

    private async Task LoadAsync()
    {
        try
        {
            // The project check runs before the licence check, so with no project the message asks
            // for a project even when the licence is off.
            if (projectId <= 0)
            {
                risks = [];
                summary = new ProjectRiskSummary(0, 0, 0, 0, 0, 0, 0);
                selected = null;
                editing = false;
                Error = "Select a project before loading project risks.";
                return;
            }

            Error = null;
            // The licence is re-evaluated on every load, so a change in licence takes effect on
            // the next refresh without reopening the page.
            licence = await LicenceGuard.EvaluateAsync(LicenceFeature.RiskManagement);
            if (!licence.Allowed)
            {
                risks = [];
                summary = new ProjectRiskSummary(0, 0, 0, 0, 0, 0, 0);
                selected = null;
                editing = false;
                Error = licence.Message;
                return;
            }

            // Cancels any load still running before starting a new one. A slower earlier query
            // then cannot overwrite the results of a newer filter change. The cancelled load ends
            // in the empty OperationCanceledException catch below.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
            var searchName = string.IsNullOrWhiteSpace(searchText) ? null : searchText;
            // An empty or unrecognised status or category text fails TryParse and becomes null,
            // which means no filter ("All").
            var status = Enum.TryParse<RiskStatus>(statusText, out var statusValue) ? statusValue : (RiskStatus?)null;
            var category = Enum.TryParse<RiskCategory>(categoryText, out var categoryValue) ? categoryValue : (RiskCategory?)null;
            // Exposure status and the overdue counts use the UTC calendar date, not the user's
            // local date.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            // Archived risks are not excluded here. The showArchived check below does that in
            // memory, so toggling Archived only needs a reload and no different query.
            var raw = (await RiskService.QueryAsync(projectId, null, searchName, status, category, false, overdueOnly, Today, cancellationTokenSource.Token)).ToList();
            if (selectedActivityFilterId > 0)
            {
                // Looks in the context's tracked entities first and only then queries the
                // database. If the activity cannot be found, the register is emptied instead of
                // left unfiltered.
                var selectedActivity = Database.FacadeActivities.Local.FirstOrDefault(x => x.Id == selectedActivityFilterId)
                    ?? await Database.FacadeActivities.AsNoTracking().FirstOrDefaultAsync(x => x.Id == selectedActivityFilterId);
                raw = selectedActivity is null
                    ? []
                    : raw.Where(x => ActivityMatchesWbsPath(x, selectedActivity)).ToList();
            }

            risks = raw
                .Where(x => showArchived || !x.IsArchived)
                .Where(x => exposureFilter switch
                {
                    "active" => ProjectRiskService.ExposureStatus(x, today) == "Active",
                    "upcoming" => ProjectRiskService.ExposureStatus(x, today) == "Upcoming",
                    "expired" => ProjectRiskService.ExposureStatus(x, today) == "Expired",
                    _ => true
                })
                .ToList();
            var scores = risks.Select(x => x.ResidualScore).ToList();
            // Argument order must match the ProjectRiskSummary constructor: open, high or extreme,
            // overdue reviews, overdue actions, open opportunities, average residual, closed. The
            // counts run over the filtered list, not the whole register, so the tiles follow the
            // toolbar filters.
            summary = new ProjectRiskSummary(
                risks.Count(x => x.Status != RiskStatus.Closed && !x.IsArchived),
                risks.Count(x => x.ResidualScore >= 12 && x.Status != RiskStatus.Closed && !x.IsArchived),
                risks.Count(x => x.ReviewDueDate is not null && x.ReviewDueDate < today && x.Status != RiskStatus.Closed),
                risks.Count(x => x.TreatmentActions.Any(a => !a.IsArchived && a.DueDate is not null && a.DueDate < today && a.Status != RiskActionStatus.Completed && a.Status != RiskActionStatus.Cancelled)),
                risks.Count(x => x.Category == RiskCategory.Opportunity && x.Status != RiskStatus.Closed),
                scores.Count == 0 ? 0 : Math.Round(scores.Average(), 1),
                risks.Count(x => x.Status == RiskStatus.Closed));
            if (selected is not null) selected = await RiskService.GetAsync(selected.Id);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Error = $"Could not load project risks: {UserFacingError(exception)}";
        }
    }

    private async Task StartCreateAsync()
    {
        Error = null;
        Success = null;
        editing = true;
        activeTab = "details";
        detailSection = "definition";
        // The form is rebuilt rather than reset, so no Id, number or activity link from a
        // previously edited risk carries over into a new one.
        form = new ProjectRisk
        {
            ProjectId = projectId,
            TreatmentStrategy = RiskTreatmentStrategy.Mitigate,
            InherentProbability = 3,
            InherentImpact = 3,
            ResidualProbability = 2,
            ResidualImpact = 3,
            TargetProbability = 1,
            TargetImpact = 2,
            ExposureStartDate = DateOnly.FromDateTime(DateTime.UtcNow),
            RiskScoringScale = "5x5"
        };
        form.RecalculateScores(CalculationService);
        await InvokeAsync(StateHasChanged);
    }

    private async Task SelectAsync(int id)
    {
        Error = null;
        selected = await RiskService.GetAsync(id);
        editing = false;
        actionForm.ActionNumber = NextItemNumber("TA", 3, selected?.TreatmentActions.Select(x => x.ActionNumber));
        reviewStatus = selected?.Status ?? RiskStatus.Open;
        reviewProbability = selected?.ResidualProbability ?? 3;
        reviewImpact = selected?.ResidualImpact ?? 3;
    }

    private async Task EditAsync(int id)
    {
        Error = null;
        Success = null;
        editing = true;
        detailSection = "definition";
        selected = await RiskService.GetAsync(id);
        CopyToForm(selected ?? new ProjectRisk());
        activeTab = "details";
    }

    private async Task EditSelectedAsync()
    {
        if (selected is not null) await EditAsync(selected.Id);
    }

    private async Task CancelEditAsync()
    {
        editing = false;
        activityPickerOpen = false;
        Error = null;
        Success = null;
        // A new risk (Id 0) has nothing to reload, so the first listed risk, if any, becomes the
        // selection instead.
        if (form.Id > 0) selected = await RiskService.GetAsync(form.Id); else selected = risks.FirstOrDefault();
        if (selected is not null) CopyToForm(selected);
    }

    private void CopyToForm(ProjectRisk source)
    {
        // This is a field-by-field copy into a fresh object, so edits do not alter the selected
        // risk until the save succeeds. Collections such as actions and reviews are not copied.
        form = new ProjectRisk
        {
            Id = source.Id,
            ProjectId = source.ProjectId,
            RiskNumber = source.RiskNumber,
            Title = source.Title,
            Description = source.Description,
            Category = source.Category,
            Status = source.Status,
            TreatmentStrategy = source.TreatmentStrategy,
            Cause = source.Cause,
            Consequence = source.Consequence,
            RiskOwner = source.RiskOwner,
            AccountableManager = source.AccountableManager,
            IdentifiedDate = source.IdentifiedDate,
            ReviewDueDate = source.ReviewDueDate,
            ExposureDateSource = source.ExposureDateSource,
            ExposureStartDate = source.ExposureStartDate,
            ExposureFinishDate = source.ExposureFinishDate,
            ExposureOverrideReason = source.ExposureOverrideReason,
            ClosedDate = source.ClosedDate,
            InherentProbability = source.InherentProbability,
            InherentImpact = source.InherentImpact,
            ResidualProbability = source.ResidualProbability,
            ResidualImpact = source.ResidualImpact,
            TargetProbability = source.TargetProbability,
            TargetImpact = source.TargetImpact,
            TreatmentPlan = source.TreatmentPlan,
            ContingencyPlan = source.ContingencyPlan,
            FacadeActivityId = source.FacadeActivityId,
            WbsCode = source.WbsCode,
            WbsName = source.WbsName,
            ActivityCode = source.ActivityCode,
            ActivityName = source.ActivityName,
            ActivityStartDate = source.ActivityStartDate,
            ActivityEndDate = source.ActivityEndDate,
            SourceScheduleVersionLabel = source.SourceScheduleVersionLabel
        };
        // Each label falls back from the activity value to the WBS value, then to a fixed text, so
        // the launcher never shows blank.
        SelectedActivityCode = FirstNotEmpty(source.ActivityCode, source.WbsCode, "No activity selected");
        SelectedActivityName = FirstNotEmpty(source.ActivityName, source.WbsName, WbsBreakdownService.ProjectRiskLevelNotation);
        // Blank parts are skipped. For example, code "1.2" with no name gives "1.2", not "1.2 / ".
        SelectedActivityWbs = string.Join(" / ", new[] { source.WbsCode, source.WbsName }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    private async Task SaveAsync()
    {
        // The licence is checked again here, not only through the disabled button, because the
        // handler can still be invoked.
        if (!licence.Allowed)
        {
            Toast(licence.Message, "e");
            return;
        }
        Error = null;
        Success = null;
        // Only the first validation error is shown, so fixing it may reveal the next one on the
        // following save.
        var errors = ProjectRiskService.Validate(form);
        if (errors.Count > 0)
        {
            Toast(errors[0], "e");
            return;
        }
        saving = true;
        try
        {
            var user = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var saved = await RiskService.SaveAsync(form, user.User?.FindFirstValue(ClaimTypes.Email));
            editing = false;
            detailSection = "definition";
            Success = $"{saved.RiskNumber} saved.";
            // LoadAsync rebuilds the list with the current filters. If those filters exclude the
            // saved risk, selected becomes null and the editor closes with nothing selected.
            await LoadAsync();
            selected = risks.FirstOrDefault(x => x.Id == saved.Id);
            if (selected is not null) CopyToForm(selected);
            activeTab = "details";
        }
        catch (DbUpdateException) when (form.Id == 0)
        {
            Toast("Another user saved this risk number at the same time. The numbers were refreshed; please review and save again.", "e");
            // Recomputes the next register number from every number already stored for this
            // project, archived ones included, so the retry does not reuse the clashing number.
            // The form stays open with the user's other values kept.
            form.RiskNumber = await Database.ProjectRisks
                .Where(x => x.ProjectId == form.ProjectId)
                .Select(x => x.RiskNumber)
                .ToListAsync()
                .ContinueWith(task => NextRegisterNumber(task.Result));
        }
        catch (DbUpdateConcurrencyException)
        {
            Toast("This risk changed after it was loaded. Refresh and review the latest values before saving again.", "e");
        }
        catch (Exception exception)
        {
            Toast($"Could not save the risk: {UserFacingError(exception)}", "e");
        }
        finally
        {
            saving = false;
        }
    }

    private async Task ArchiveSelectedAsync()
    {
        if (selected is null) return;
        if (!licence.Allowed)
        {
            Toast(licence.Message, "e");
            return;
        }
        // The risk number is read before selected is cleared so that the success message can use
        // it.
        await RiskService.ArchiveAsync(selected.Id);
        editing = false;
        detailSection = "definition";
        Success = $"{selected.RiskNumber} archived.";
        selected = null;
        await LoadAsync();
    }

    private async Task AddReviewAsync()
    {
        // A missing selection is reported in preference to a licence problem.
        if (selected is null || !licence.Allowed)
        {
            if (selected is null)
            {
                Toast("Select a risk before recording a review.", "e");
                return;
            }
            Toast(licence.Message, "e");
            return;
        }
        Error = null;
        Success = null;
        // A reassessment needs both a reviewer and a note. Whitespace alone counts as empty.
        if (string.IsNullOrWhiteSpace(reviewer) || string.IsNullOrWhiteSpace(reviewNote))
        {
            Toast("Reviewer and note are required for a reassessment.", "e");
            return;
        }
        try
        {
            selected = await RiskService.AddReviewAsync(selected.Id, reviewStatus, reviewProbability, reviewImpact, reviewer, reviewNote);
            reviewer = string.Empty;
            reviewNote = string.Empty;
            activeTab = "reviews";
            Success = $"{selected?.RiskNumber ?? "Risk"} reassessment recorded.";
            // SelectAsync re-reads the risk and resets the review selectors and the next action
            // number from it. It runs before LoadAsync refreshes the register and summary.
            await SelectAsync(selected?.Id ?? 0);
            await LoadAsync();
        }
        catch (Exception exception)
        {
            Toast($"Could not record the review: {UserFacingError(exception)}", "e");
        }
    }

    private async Task AddActionAsync()
    {
        if (selected is null || !licence.Allowed)
        {
            if (selected is null)
            {
                Toast("Select or save a risk before adding treatment actions.", "e");
                return;
            }
            Toast(licence.Message, "e");
            return;
        }
        Error = null;
        Success = null;
        try
        {
            // SaveActionAsync is expected to add the stored action to this list. First() throws on
            // an empty list, and the generic catch below reports it as a toast.
            var safety = new List<RiskTreatmentAction>();
            await RiskService.SaveActionAsync(selected.Id, safety, actionForm);
            // This is the action as stored, so the message uses the number that was actually saved
            // rather than the one in the form.
            var action = safety.First();
            selected = await RiskService.GetAsync(selected.Id);
            // The next action number is worked out from the refreshed risk, so it follows the
            // action just added.
            actionForm = new RiskTreatmentAction
            {
                ActionNumber = NextItemNumber("TA", 3, selected?.TreatmentActions.Select(x => x.ActionNumber)),
                Status = RiskActionStatus.Open
            };
            activeTab = "actions";
            Success = $"{action.ActionNumber} added to treatment.";
            await LoadAsync();
        }
        catch (Exception exception)
        {
            Toast(UserFacingError(exception), "e");
        }
    }

    private void NewAction()
    {
        actionForm = new RiskTreatmentAction
        {
            ActionNumber = NextItemNumber("TA", 3, selected?.TreatmentActions.Select(x => x.ActionNumber)),
            Status = RiskActionStatus.Open
        };
    }

    private Task applyFilters() => LoadAsync();
    /// <summary>
    /// A null argument (the Open tile) turns on overdue-only and keeps the status filter. Any
    /// number (the High / extreme tile) turns overdue-only off and sets the status filter to Open.
    /// Both clear the exposure filter.
    /// </summary>
    private async Task ApplyMetricAsync(int? residual)
    {
        exposureFilter = string.Empty;
        overdueOnly = residual is null;
        statusText = residual is null ? statusText : RiskStatus.Open.ToString();
        await LoadAsync();
    }
    private Task ProjectFilterChangedAsync()
    {
        // An activity filter from the previous project would not apply, so it is cleared together
        // with the selection and edit state.
        selectedActivityFilterId = 0;
        selected = null;
        editing = false;
        return LoadAsync();
    }

    private async Task ActivityFilterChangedAsync(int value)
    {
        selectedActivityFilterId = value;
        await LoadAsync();
    }
    private async Task ExposureFilterChangedAsync(ChangeEventArgs e)
    {
        exposureFilter = e.Value?.ToString() ?? string.Empty;
        await LoadAsync();
    }
    private async Task ToggleOverdueAsync()
    {
        overdueOnly = !overdueOnly;
        await LoadAsync();
    }
    private async Task ResetFiltersAsync()
    {
        // The activity filter is deliberately left out here; only the toolbar filters are reset.
        searchText = statusText = categoryText = exposureFilter = string.Empty;
        overdueOnly = showArchived = false;
        await LoadAsync();
    }
    private void SetMainTab(string value) => activeTab = value;
    private void OpenActivityPicker()
    {
        // The cached activity list belongs to one project. It is cleared when the form's project
        // differs, so activities from another project are never offered.
        if (activityPickerProjectId != form.ProjectId) ActivityList = [];
        activitySearch = string.Empty;
        activityPickerOpen = true;
    }

    private void CloseActivityPicker()
    {
        activitySearch = string.Empty;
        activityPickerOpen = false;
    }

    private void ClearActivity()
    {
        form.FacadeActivityId = null;
        form.WbsCode = form.WbsName = form.ActivityCode = form.ActivityName = null;
        form.ActivityStartDate = form.ActivityEndDate = null;
        form.SourceScheduleVersionLabel = null;
        SelectedActivityCode = "No activity selected";
        SelectedActivityName = WbsBreakdownService.ProjectRiskLevelNotation;
        SelectedActivityWbs = string.Empty;
        CloseActivityPicker();
        RefreshExposureFromActivity();
    }

    private void SelectActivity(FacadeActivity activity)
    {
        form.FacadeActivityId = activity.Id;
        form.WbsCode = activity.Wbs?.FullPath;
        form.WbsName = activity.Wbs?.Name;
        form.ActivityCode = activity.ActivityCode;
        form.ActivityName = activity.Name;
        form.ActivityStartDate = activity.StartDate;
        form.ActivityEndDate = activity.FinishDate;
        form.SourceScheduleVersionLabel = activity.ScheduleLabel;
        SelectedActivityCode = activity.ActivityCode;
        SelectedActivityName = activity.Name;
        SelectedActivityWbs = ActivityWbsLabel(activity);
        CloseActivityPicker();
        RefreshExposureFromActivity();
    }

    private void RefreshExposureFromActivity()
    {
        // Only linked-activity exposure follows the activity. Manual and open-ended windows keep
        // their dates when the link changes. The override reason is cleared because it only
        // applies to manual windows.
        if (form.ExposureDateSource != RiskExposureDateSource.LinkedActivityDates) return;
        form.ExposureStartDate = form.ActivityStartDate;
        form.ExposureFinishDate = form.ActivityEndDate;
        form.ExposureOverrideReason = null;
    }
    private async Task ExposureSourceChanged()
    {
        // This is the same rule as RefreshExposureFromActivity, applied when the date source
        // itself changes. Switching to linked dates copies the activity dates, which may be null
        // if no activity is linked.
        if (form.ExposureDateSource == RiskExposureDateSource.LinkedActivityDates)
        {
            form.ExposureStartDate = form.ActivityStartDate;
            form.ExposureFinishDate = form.ActivityEndDate;
            form.ExposureOverrideReason = null;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Score bands: 12 and above extreme, 8 to 11 high, 5 to 7 medium, below 5 low. For example, 2
    /// x 4 = 8 is high and 2 x 2 = 4 is low.
    /// </summary>
    private static string ScoreClass(int score) => score >= 12 ? "extreme" : score >= 8 ? "high" : score >= 5 ? "medium" : "low";
    private static string StatusClass(RiskStatus status) => status == RiskStatus.Open ? "open" : status == RiskStatus.Closed ? "closed" : "review";
    /// <summary>
    /// Due today is not overdue, only a due date before today's UTC date counts. Closed risks are
    /// never overdue.
    /// </summary>
    private static bool IsOverdue(ProjectRisk risk) => risk.ReviewDueDate is not null && risk.ReviewDueDate < DateOnly.FromDateTime(DateTime.UtcNow) && risk.Status != RiskStatus.Closed;
    private string ActivityLabel(ProjectRisk risk) => string.IsNullOrWhiteSpace(risk.ActivityCode) && string.IsNullOrWhiteSpace(risk.ActivityName) ? "Not linked" : string.IsNullOrWhiteSpace(risk.ActivityCode) ? risk.ActivityName! : $"{risk.ActivityCode} - {risk.ActivityName}";
    private string ActivityWbsLabel(FacadeActivity activity) => activity.Wbs is null ? WbsBreakdownService.ProjectRiskLevelNotation : string.IsNullOrWhiteSpace(activity.Wbs.Name) ? activity.Wbs.FullPath : $"{activity.Wbs.FullPath} - {activity.Wbs.Name}";
    /// <summary>
    /// Returns an empty string when every value is null or whitespace.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
    /// <summary>
    /// Matches a risk to the chosen activity's WBS branch. With selected path "1.2", the paths
    /// "1.2", "1.2.3" and "1.2 / Glazing" match, but "1.20" does not, because the separator is part
    /// of the prefix. Comparison ignores case.
    /// </summary>
    private static bool ActivityMatchesWbsPath(ProjectRisk risk, FacadeActivity selected)
    {
        var selectedPath = selected.Wbs?.FullPath;
        var riskPath = risk.FacadeActivity?.Wbs?.FullPath;
        if (!string.IsNullOrWhiteSpace(selectedPath) && !string.IsNullOrWhiteSpace(riskPath))
            return riskPath.Equals(selectedPath, StringComparison.OrdinalIgnoreCase)
                || riskPath.StartsWith(selectedPath + ".", StringComparison.OrdinalIgnoreCase)
                || riskPath.StartsWith(selectedPath + " / ", StringComparison.OrdinalIgnoreCase);
        // Used when either WBS path is blank: only a risk linked to that same activity matches.
        return risk.FacadeActivityId == selected.Id;
    }
    private string WbsLabel(ProjectRisk risk) => string.IsNullOrWhiteSpace(risk.WbsCode) && string.IsNullOrWhiteSpace(risk.WbsName) ? WbsBreakdownService.ProjectRiskLevelNotation : string.IsNullOrWhiteSpace(risk.WbsCode) ? risk.WbsName! : string.IsNullOrWhiteSpace(risk.WbsName) ? risk.WbsCode : $"{risk.WbsCode} - {risk.WbsName}";
    /// <summary>
    /// Any value outside 1 to 4, including 0 or 6, is labelled Severe.
    /// </summary>
    private string ImpactLabel(int value) => value switch { 1 => "Insignificant", 2 => "Minor", 3 => "Moderate", 4 => "Major", _ => "Severe" };
    private static string ExposureStatusClass(ProjectRisk risk) => ProjectRiskService.ExposureStatus(risk, DateOnly.FromDateTime(DateTime.UtcNow)) switch
    {
        "Active" => "active",
        "Upcoming" => "upcoming",
        "Expired" => "expired",
        _ => "unknown"
    };
    private static string ExposureWindowLabel(ProjectRisk risk)
    {
        // A window missing one end shows "Open" for the start or "Open-ended" for the finish. It
        // reads "Not dated" only when both ends are missing.
        if (risk.ExposureStartDate is null && risk.ExposureFinishDate is null) return "Not dated";
        var start = risk.ExposureStartDate?.ToString("dd MMM yyyy") ?? "Open";
        var finish = risk.ExposureFinishDate?.ToString("dd MMM yyyy") ?? "Open-ended";
        return $"{start} - {finish}";
    }
    private static string ExposureDurationLabel(ProjectRisk risk)
    {
        var days = ProjectRiskService.ExposureDurationDays(risk);
        // A null duration means at least one end is open.
        return days is null ? "Open" : (days == 1 ? "1 day" : $"{days:0} days");
    }
    private static string ExposureSourceLabel(RiskExposureDateSource source) => source switch
    {
        RiskExposureDateSource.LinkedActivityDates => "Linked activity",
        RiskExposureDateSource.ManualOverride => "Manual override",
        _ => "Open-ended"
    };
    /// <summary>
    /// Cancelling here stops a load still running after the circuit closes. The source is then
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();

        await Task.CompletedTask;
    }
#endif

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Risk Management")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "id", "facadepm-risk-workspace");
        builder.AddAttribute(6, "class", "risk-page risk-page-v2");
        RenderHeader(builder);
        RenderBanners(builder);
        RenderSummary(builder);
        builder.AddMarkupContent(87, "\n\n");
        RenderToolbar(builder);
        builder.AddMarkupContent(178, "\n\n");
        builder.OpenElement(179, "main");
        builder.AddAttribute(180, "class", "risk-v2-workspace");
        RenderCommandRail(builder);
        builder.AddMarkupContent(204, "\n\n");
        RenderRegister(builder);
        builder.AddMarkupContent(277, "\n\n");
        builder.AddMarkupContent(278, "<div class=\"risk-v2-splitter\" role=\"separator\" aria-orientation=\"vertical\" title=\"Drag to resize\"><span></span></div>\n\n");
        RenderDetailPane(builder);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "risk-v2-header");
        builder.AddMarkupContent(9, "<div><h1>Risk Management</h1>\n<p>Identify, assess, treat and review project threats and opportunities.</p></div>\n");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "risk-v2-header-actions");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "toolbar-button");
        builder.AddAttribute(15, "title", "Refresh register");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(17, "R");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "button");
        // New risks need both a licence and a selected project.
        builder.AddAttribute(22, "disabled", !licenceEnabled || projectId <= 0);
        builder.AddAttribute(23, "title", projectId <= 0 ? "Select a project first" : "Create a new risk");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCreateAsync));
        builder.AddContent(25, "+ New risk");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBanners(RenderTreeBuilder builder)
    {
        if (!licenceEnabled)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "risk-v2-banner risk-v2-banner-error");
            builder.AddMarkupContent(28, "<strong>Risk Management is not enabled.</strong>\n");
            builder.OpenElement(29, "span");
            builder.AddContent(30, licenceMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "risk-v2-banner risk-v2-banner-error");
            builder.AddMarkupContent(33, "<strong>Action not completed.</strong>");
            builder.OpenElement(34, "span");
            builder.AddContent(35, errorMessage);
            builder.CloseElement();
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearMessages));
            builder.AddContent(39, "x");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(successMessage))
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "risk-v2-banner risk-v2-banner-success");
            builder.AddMarkupContent(42, "<strong>Saved.</strong>");
            builder.OpenElement(43, "span");
            builder.AddContent(44, successMessage);
            builder.CloseElement();
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearMessages));
            builder.AddContent(48, "x");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderSummary(RenderTreeBuilder builder)
    {
        builder.OpenElement(49, "section");
        builder.AddAttribute(50, "class", "risk-v2-summary");
        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "type", "button");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyMetricAsync(null)));
        builder.AddMarkupContent(54, "<span>Open</span>");
        builder.OpenElement(55, "strong");
        builder.AddContent(56, summary.TotalOpen);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n");
        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "type", "button");
        builder.AddAttribute(60, "class", "alert");
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyMetricAsync(12)));
        builder.AddMarkupContent(62, "<span>High / extreme</span>");
        builder.OpenElement(63, "strong");
        builder.AddContent(64, summary.HighOrExtreme);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n");
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "type", "button");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOverdueAsync));
        builder.AddMarkupContent(69, "<span>Overdue reviews</span>");
        builder.OpenElement(70, "strong");
        builder.AddContent(71, summary.OverdueReviews);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n");
        builder.OpenElement(73, "article");
        builder.AddMarkupContent(74, "<span>Overdue actions</span>");
        builder.OpenElement(75, "strong");
        builder.AddContent(76, summary.OverdueActions);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n");
        builder.OpenElement(78, "article");
        builder.AddMarkupContent(79, "<span>Opportunities</span>");
        builder.OpenElement(80, "strong");
        builder.AddContent(81, summary.Opportunities);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n");
        builder.OpenElement(83, "article");
        builder.AddMarkupContent(84, "<span>Average residual</span>");
        builder.OpenElement(85, "strong");
        builder.AddContent(86, summary.AverageResidualScore);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(88, "section");
        builder.AddAttribute(89, "class", "risk-v2-toolbar");

        builder.OpenElement(90, "label");
        builder.AddAttribute(91, "class", "risk-v2-search");
        builder.AddMarkupContent(92, "<span></span>");
        builder.OpenComponent<InputText>(93);
        builder.AddComponentParameter(94, "placeholder", "Search risk, owner, cause or consequence");
        AddBinding(builder, 95, searchText, value => searchText = value, () => searchText, LoadAsync);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n");

        builder.OpenElement(99, "label");
        builder.AddAttribute(100, "class", "risk-v2-project");
        builder.AddMarkupContent(101, "<span>Project</span>");
        AddSelect(builder, 102, projectId, value => projectId = value, () => projectId, options =>
        {
            options.AddMarkupContent(107, "<option value=\"0\">Select project</option>");
            foreach (var project in projects)
            {
                options.OpenElement(108, "option");
                options.AddAttribute(109, "value", project.Id);
                options.AddContent(110, project.ProjectNumber);
                options.AddContent(111, " - ");
                options.AddContent(112, project.Name);
                options.CloseElement();
            }
        }, ProjectFilterChangedAsync);
        builder.CloseElement();
        builder.AddMarkupContent(113, "\n");

        builder.OpenElement(114, "label");
        builder.AddMarkupContent(115, "<span>Status</span>");
        AddSelect(builder, 116, statusText, value => statusText = value, () => statusText, options =>
        {
            options.AddMarkupContent(121, "<option value>All</option>");
            EnumOptions(statuses, 122)(options);
        }, LoadAsync);
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n");

        builder.OpenElement(126, "label");
        builder.AddMarkupContent(127, "<span>Category</span>");
        AddSelect(builder, 128, categoryText, value => categoryText = value, () => categoryText, options =>
        {
            options.AddMarkupContent(133, "<option value>All</option>");
            EnumOptions(categories, 134)(options);
        }, LoadAsync);
        builder.CloseElement();
        builder.AddMarkupContent(137, "\n");

        builder.OpenElement(138, "label");
        builder.AddAttribute(139, "class", "risk-v2-check");
        builder.OpenComponent<InputCheckbox>(140);
        AddBinding(builder, 141, overdueOnly, value => overdueOnly = value, () => overdueOnly, LoadAsync);
        builder.CloseComponent();
        builder.AddMarkupContent(144, "<span>Overdue</span>");
        builder.CloseElement();
        builder.AddMarkupContent(145, "\n");

        builder.OpenElement(146, "label");
        builder.AddAttribute(147, "class", "risk-v2-exposure-filter");
        builder.AddMarkupContent(148, "<span>Exposure</span>");
        builder.OpenElement(149, "select");
        builder.AddAttribute(150, "value", exposureFilter);
        builder.AddAttribute(151, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ExposureFilterChangedAsync));
        builder.OpenElement(152, "option");
        builder.AddAttribute(153, "value");
        builder.AddContent(154, "All");
        builder.CloseElement();
        builder.OpenElement(155, "option");
        builder.AddAttribute(156, "value", "active");
        builder.AddContent(157, "Active now");
        builder.CloseElement();
        builder.OpenElement(158, "option");
        builder.AddAttribute(159, "value", "upcoming");
        builder.AddContent(160, "Next 14 days");
        builder.CloseElement();
        builder.OpenElement(161, "option");
        builder.AddAttribute(162, "value", "expired");
        builder.AddContent(163, "Expired open");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(164, "\n");

        builder.OpenElement(165, "label");
        builder.AddAttribute(166, "class", "risk-v2-check");
        builder.OpenComponent<InputCheckbox>(167);
        AddBinding(builder, 168, showArchived, value => showArchived = value, () => showArchived, LoadAsync);
        builder.CloseComponent();
        builder.AddMarkupContent(171, "<span>Archived</span>");
        builder.CloseElement();
        builder.AddMarkupContent(172, "\n");

        builder.OpenElement(173, "button");
        builder.AddAttribute(174, "type", "button");
        builder.AddAttribute(175, "class", "secondary-button");
        builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
        builder.AddContent(177, "Reset");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCommandRail(RenderTreeBuilder builder)
    {
        builder.OpenElement(181, "aside");
        builder.AddAttribute(182, "class", "risk-v2-command-rail");
        builder.AddAttribute(183, "aria-label", "Risk commands");
        builder.OpenElement(184, "button");
        builder.AddAttribute(185, "type", "button");
        builder.AddAttribute(186, "title", "Edit selected risk");
        builder.AddAttribute(187, "disabled", selected is null || editing);
        builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditSelectedAsync));
        builder.AddContent(189, "E");
        builder.CloseElement();
        builder.AddMarkupContent(190, "\n");
        builder.OpenElement(191, "button");
        builder.AddAttribute(192, "type", "button");
        builder.AddAttribute(193, "title", "Refresh register");
        builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(195, "R");
        builder.CloseElement();
        builder.AddMarkupContent(196, "\n<span></span>\n");
        builder.OpenElement(197, "button");
        builder.AddAttribute(198, "type", "button");
        builder.AddAttribute(199, "class", "danger");
        builder.AddAttribute(200, "title", "Archive selected risk");
        builder.AddAttribute(201, "disabled", selected is null || selected.IsArchived || editing);
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ArchiveSelectedAsync));
        builder.AddContent(203, "X");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRegister(RenderTreeBuilder builder)
    {
        builder.OpenElement(205, "section");
        builder.AddAttribute(206, "class", "risk-v2-register-pane");
        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "risk-v2-pane-heading");
        builder.AddMarkupContent(209, "<strong>Risk register</strong>");
        builder.OpenElement(210, "span");
        builder.AddContent(211, risks.Count);
        builder.AddContent(212, " record");
        builder.AddContent(213, risks.Count == 1 ? "" : "s");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(214, "\n");
        builder.OpenElement(215, "div");
        builder.AddAttribute(216, "class", "risk-v2-table-scroll");
        builder.OpenElement(217, "table");
        builder.AddAttribute(218, "class", "risk-v2-register-table");
        builder.AddMarkupContent(219, "<thead><tr><th>Risk</th><th>Related activity</th><th>Exposure</th><th>Category</th><th>Status</th><th>Owner</th><th>Inherent</th><th>Residual</th><th>Target</th><th>Review</th></tr></thead>\n");
        builder.OpenElement(220, "tbody");
        // Both empty-state rows are followed by this loop, which adds nothing when the list is
        // empty.
        if (projectId <= 0)
        {
            builder.AddMarkupContent(221, "<tr><td colspan=\"10\" class=\"risk-v2-empty\">Select a project to view its risk register.</td></tr>");
        }
        else if (risks.Count == 0)
        {
            builder.AddMarkupContent(222, "<tr><td colspan=\"10\" class=\"risk-v2-empty\">No risks match the current filters.</td></tr>");
        }
        foreach (var risk in risks)
        {
            builder.OpenElement(223, "tr");
            builder.AddAttribute(224, "class", selected?.Id == risk.Id ? "selected-row" : null);
            // A single click selects the risk for read-only view; a double click opens it straight
            // in the editor.
            builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(risk.Id)));
            builder.AddAttribute(226, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(risk.Id)));
            builder.OpenElement(227, "td");
            builder.OpenElement(228, "strong");
            builder.AddContent(229, risk.RiskNumber);
            builder.CloseElement();
            builder.OpenElement(230, "span");
            builder.AddContent(231, risk.Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(232, "\n");
            builder.OpenElement(233, "td");
            builder.OpenElement(234, "span");
            builder.AddContent(235, ActivityLabel(risk));
            builder.CloseElement();
            builder.OpenElement(236, "small");
            builder.AddContent(237, WbsLabel(risk));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(238, "\n");
            builder.OpenElement(239, "td");
            builder.OpenElement(240, "span");
            builder.AddAttribute(241, "class", "risk-exposure-status " + ExposureStatusClass(risk));
            builder.AddContent(242, ProjectRiskService.ExposureStatus(risk, Today));
            builder.CloseElement();
            builder.OpenElement(243, "small");
            builder.AddContent(244, ExposureWindowLabel(risk));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(245, "\n");
            builder.OpenElement(246, "td");
            builder.AddContent(247, risk.Category);
            builder.CloseElement();
            builder.AddMarkupContent(248, "\n");
            builder.OpenElement(249, "td");
            builder.OpenElement(250, "span");
            builder.AddAttribute(251, "class", "risk-status " + StatusClass(risk.Status));
            builder.AddContent(252, risk.Status);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(253, "\n");
            builder.OpenElement(254, "td");
            builder.AddContent(255, risk.RiskOwner);
            builder.CloseElement();
            builder.AddMarkupContent(256, "\n");
            builder.OpenElement(257, "td");
            builder.OpenElement(258, "span");
            builder.AddAttribute(259, "class", "risk-score " + ScoreClass(risk.InherentScore));
            builder.AddContent(260, risk.InherentScore);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(261, "\n");
            builder.OpenElement(262, "td");
            builder.OpenElement(263, "span");
            builder.AddAttribute(264, "class", "risk-score " + ScoreClass(risk.ResidualScore));
            builder.AddContent(265, risk.ResidualScore);
            builder.CloseElement();
            builder.OpenElement(266, "small");
            builder.AddContent(267, ProjectRiskService.Rating(risk.ResidualScore));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(268, "\n");
            builder.OpenElement(269, "td");
            builder.OpenElement(270, "span");
            builder.AddAttribute(271, "class", "risk-score " + ScoreClass(risk.TargetScore));
            builder.AddContent(272, risk.TargetScore);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(273, "\n");
            builder.OpenElement(274, "td");
            builder.AddAttribute(275, "class", IsOverdue(risk) ? "risk-overdue" : null);
            builder.AddContent(276, risk.ReviewDueDate?.ToString("dd MMM yy") ?? "-");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDetailPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(279, "section");
        builder.AddAttribute(280, "class", "risk-v2-detail-pane");
        builder.OpenElement(281, "nav");
        builder.AddAttribute(282, "class", "risk-v2-tabs");
        builder.OpenElement(283, "button");
        builder.AddAttribute(284, "class", activeTab == "details" ? "active" : null);
        builder.AddAttribute(285, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMainTab("details")));
        builder.AddContent(286, "Details");
        builder.CloseElement();
        builder.AddMarkupContent(287, "\n");
        builder.OpenElement(288, "button");
        builder.AddAttribute(289, "class", activeTab == "actions" ? "active" : null);
        // The Actions and Reviews tabs are disabled while editing, so unsaved form changes stay on
        // the Details tab.
        builder.AddAttribute(290, "disabled", selected is null || editing);
        builder.AddAttribute(291, "title", selected is null ? "Save or select a risk first" : "Treatment actions");
        builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMainTab("actions")));
        builder.AddContent(293, "Actions ");
        builder.OpenElement(294, "span");
        // Archived actions are left out of the count to match the table on the Actions tab.
        builder.AddContent(295, selected?.TreatmentActions.Count(x => !x.IsArchived) ?? 0);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(296, "\n");
        builder.OpenElement(297, "button");
        builder.AddAttribute(298, "class", activeTab == "reviews" ? "active" : null);
        builder.AddAttribute(299, "disabled", selected is null || editing);
        builder.AddAttribute(300, "title", selected is null ? "Save or select a risk first" : "Review history");
        builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMainTab("reviews")));
        builder.AddContent(302, "Reviews ");
        builder.OpenElement(303, "span");
        builder.AddContent(304, selected?.ReviewHistory.Count ?? 0);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(305, "\n\n");

        builder.OpenElement(306, "div");
        builder.AddAttribute(307, "class", "risk-v2-detail-body");
        // Actions and reviews render only while a risk is selected. If the selection becomes null
        // on another tab, the body is left empty.
        if (activeTab == "details")
        {
            if (editing)
            {
                builder.OpenComponent<EditForm>(308);
                builder.AddComponentParameter(309, "Model", form);
                builder.AddComponentParameter(310, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
                builder.AddComponentParameter(311, "class", "risk-v2-editor");
                // The edit form's content is the RenderEditor method itself; the EditContext
                // argument is not used.
                builder.AddComponentParameter(312, "ChildContent", (RenderFragment<EditContext>)EditForm);
                builder.CloseComponent();
            }
            else if (selected is null)
            {
                builder.OpenElement(769, "div");
                builder.AddAttribute(770, "class", "risk-v2-detail-empty");
                builder.OpenElement(771, "strong");
                builder.AddContent(772, projectId <= 0 ? "Select a project" : "Select a risk");
                builder.CloseElement();
                builder.OpenElement(773, "p");
                builder.AddContent(774, projectId <= 0 ? "Choose the project once in the toolbar to load its risk register and activities." : "Choose a register row to review details, actions and reassessment history.");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                RenderReadOnly(builder, selected);
            }
        }
        else if (activeTab == "actions" && selected is not null)
        {
            RenderActionsTab(builder, selected);
        }
        else if (activeTab == "reviews" && selected is not null)
        {
            RenderReviewsTab(builder, selected);
        }
        builder.CloseElement();
        builder.CloseElement();
    }

#if false
    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(313);
        builder.CloseComponent();
        builder.AddMarkupContent(314, "\n");
        builder.OpenComponent<ValidationSummary>(315);
        builder.AddComponentParameter(316, "class", "risk-v2-validation");
        builder.CloseComponent();
        builder.AddMarkupContent(317, "\n");

        builder.OpenElement(318, "div");
        builder.AddAttribute(319, "class", "risk-v2-editor-header");
        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "risk-v2-editor-title");
        builder.OpenElement(322, "span");
        builder.AddContent(323, form.Id > 0 ? "Edit risk" : "New risk");
        builder.CloseElement();
        builder.OpenElement(324, "strong");
        builder.AddContent(325, form.RiskNumber);
        builder.CloseElement();
        builder.OpenElement(326, "small");
        builder.AddContent(327, SelectedProjectLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(328, "\n");
        builder.OpenElement(329, "div");
        builder.AddAttribute(330, "class", "risk-v2-editor-header-right");
        builder.OpenElement(331, "div");
        builder.AddAttribute(332, "class", "risk-v2-score-flow");
        builder.OpenElement(333, "span");
        builder.AddAttribute(334, "class", "risk-score " + ScoreClass(form.InherentScore));
        builder.AddContent(335, form.InherentScore);
        builder.CloseElement();
        builder.AddMarkupContent(336, "<span>></span>");
        builder.OpenElement(337, "span");
        builder.AddAttribute(338, "class", "risk-score " + ScoreClass(form.ResidualScore));
        builder.AddContent(339, form.ResidualScore);
        builder.CloseElement();
        builder.AddMarkupContent(340, "<span>></span>");
        builder.OpenElement(341, "span");
        builder.AddAttribute(342, "class", "risk-score " + ScoreClass(form.TargetScore));
        builder.AddContent(343, form.TargetScore);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(344, "\n");
        builder.OpenElement(345, "div");
        builder.AddAttribute(346, "class", "risk-v2-header-actions");
        builder.OpenElement(347, "button");
        builder.AddAttribute(348, "type", "button");
        builder.AddAttribute(349, "class", "secondary-button");
        builder.AddAttribute(350, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditAsync));
        builder.AddContent(351, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(352, "\n");
        builder.OpenElement(353, "button");
        builder.AddAttribute(354, "type", "submit");
        builder.AddAttribute(355, "class", "button");
        builder.AddAttribute(356, "disabled", !licenceEnabled || saving);
        builder.AddContent(357, saving ? "Saving..." : form.Id > 0 ? "Save changes" : "Create risk");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(358, "\n");

        builder.OpenElement(359, "nav");
        builder.AddAttribute(360, "class", "risk-v2-subtabs");
        builder.OpenElement(361, "button");
        builder.AddAttribute(362, "type", "button");
        builder.AddAttribute(363, "class", detailSection == "definition" ? "active" : null);
        builder.AddAttribute(364, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => detailSection = "definition"));
        builder.AddContent(365, "Definition");
        builder.CloseElement();
        builder.AddMarkupContent(366, "\n");
        builder.OpenElement(367, "button");
        builder.AddAttribute(368, "type", "button");
        builder.AddAttribute(369, "class", detailSection == "assessment" ? "active" : null);
        builder.AddAttribute(370, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => detailSection = "assessment"));
        builder.AddContent(371, "Assessment");
        builder.CloseElement();
        builder.AddMarkupContent(372, "\n");
        builder.OpenElement(373, "button");
        builder.AddAttribute(374, "type", "button");
        builder.AddAttribute(375, "class", detailSection == "response" ? "active" : null);
        builder.AddAttribute(376, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => detailSection = "response"));
        builder.AddContent(377, "Response");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(378, "\n\n");

        builder.OpenElement(379, "div");
        builder.AddAttribute(380, "class", "risk-v2-editor-section");
        if (detailSection == "definition")
        {
            RenderDefinition(builder);
        }
        else if (detailSection == "assessment")
        {
            RenderAssessment(builder);
        }
        else
        {
            RenderResponse(builder);
        }
        builder.CloseElement();
    }

    private void RenderDefinition(RenderTreeBuilder builder)
    {
        builder.OpenElement(381, "div");
        builder.AddAttribute(382, "class", "risk-v2-form-grid three");

        builder.OpenElement(383, "label");
        builder.AddAttribute(384, "class", "span-3");
        builder.AddContent(385, "Title");
        builder.OpenComponent<InputText>(386);
        builder.AddComponentParameter(387, "placeholder", "Clear statement of the risk event");
        AddBinding(builder, 388, form.Title, value => form.Title = value, () => form.Title);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(391, "\r\n");

        builder.OpenElement(392, "label");
        builder.AddAttribute(393, "class", "span-3 risk-v2-description-field");
        builder.AddMarkupContent(394, "\n    Description\n    ");
        builder.OpenComponent<InputTextArea>(395);
        builder.AddComponentParameter(396, "rows", "3");
        builder.AddComponentParameter(397, "placeholder", "Describe the risk event, uncertainty, and potential effect.");
        AddBinding(builder, 398, form.Description, value => form.Description = value, () => form.Description);
        builder.CloseComponent();
        builder.AddMarkupContent(401, "\n    ");
        builder.OpenComponent<ValidationMessage<string>>(402);
        builder.AddComponentParameter(403, "For", (Expression<Func<string>>)(() => form.Description));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(404, "\n");

        builder.OpenElement(405, "label");
        builder.AddContent(406, "Category");
        AddSelect(builder, 407, form.Category, value => form.Category = value, () => form.Category, EnumOptions(categories, 412));
        builder.CloseElement();
        builder.AddMarkupContent(415, "\n");

        builder.OpenElement(416, "label");
        builder.AddContent(417, "Status");
        AddSelect(builder, 418, form.Status, value => form.Status = value, () => form.Status, EnumOptions(statuses, 423));
        builder.CloseElement();
        builder.AddMarkupContent(426, "\n");

        builder.OpenElement(427, "label");
        builder.AddContent(428, "Treatment strategy");
        AddSelect(builder, 429, form.TreatmentStrategy, value => form.TreatmentStrategy = value, () => form.TreatmentStrategy, EnumOptions(strategies, 434));
        builder.CloseElement();
        builder.AddMarkupContent(437, "\n");

        builder.OpenElement(438, "div");
        builder.AddAttribute(439, "class", "risk-v2-activity-field span-3");
        builder.AddMarkupContent(440, "<span>Related activity</span>\n");
        builder.OpenElement(441, "button");
        builder.AddAttribute(442, "type", "button");
        builder.AddAttribute(443, "class", "risk-v3-activity-launcher");
        builder.AddAttribute(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenActivityPicker));
        builder.OpenElement(445, "span");
        builder.AddAttribute(446, "class", "risk-v3-activity-code");
        builder.AddContent(447, SelectedActivityCode);
        builder.CloseElement();
        builder.AddMarkupContent(448, "\n");
        builder.OpenElement(449, "span");
        builder.AddAttribute(450, "class", "risk-v3-activity-name");
        builder.AddContent(451, SelectedActivityName);
        builder.CloseElement();
        builder.AddMarkupContent(452, "\n");
        builder.OpenElement(453, "small");
        builder.AddContent(454, SelectedActivityWbs);
        builder.CloseElement();
        builder.AddMarkupContent(455, "\n");
        builder.AddMarkupContent(456, "<span class=\"risk-v3-choose\">Choose</span>");
        builder.CloseElement();
        builder.CloseElement();

        if (activityPickerOpen)
        {
            RenderActivityPicker(builder);
        }

        builder.OpenElement(516, "label");
        builder.AddContent(517, "Risk owner");
        builder.OpenComponent<InputText>(518);
        builder.AddComponentParameter(519, "placeholder", "Person accountable for monitoring");
        AddBinding(builder, 520, form.RiskOwner, value => form.RiskOwner = value, () => form.RiskOwner);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(523, "\n");

        builder.OpenElement(524, "label");
        builder.AddContent(525, "Accountable manager");
        builder.OpenComponent<InputText>(526);
        AddBinding(builder, 527, form.AccountableManager, value => form.AccountableManager = value, () => form.AccountableManager);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(530, "\n");

        builder.OpenElement(531, "label");
        builder.AddContent(532, "Identified date");
        builder.OpenComponent<InputDate<DateOnly>>(533);
        AddBinding(builder, 534, form.IdentifiedDate, value => form.IdentifiedDate = value, () => form.IdentifiedDate);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(537, "\n");

        builder.OpenElement(538, "label");
        builder.AddContent(539, "Review due");
        builder.OpenComponent<InputDate<DateOnly?>>(540);
        AddBinding(builder, 541, form.ReviewDueDate, value => form.ReviewDueDate = value, () => form.ReviewDueDate);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(544, "\n");

        builder.OpenElement(545, "label");
        builder.AddContent(546, "Closed date");
        builder.OpenComponent<InputDate<DateOnly?>>(547);
        AddBinding(builder, 548, form.ClosedDate, value => form.ClosedDate = value, () => form.ClosedDate);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(551, "\n\n");

        builder.OpenElement(552, "section");
        builder.AddAttribute(553, "class", "span-3 risk-exposure-editor");
        builder.OpenElement(554, "header");
        builder.AddMarkupContent(555, "<div><strong>Exposure window</strong>\n<span>Controls when this risk is expected to exist or require monitoring.</span></div>\n");
        builder.OpenElement(556, "span");
        builder.AddAttribute(557, "class", "risk-exposure-status " + ExposureStatusClass(form));
        builder.AddContent(558, ProjectRiskService.ExposureStatus(form, Today));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(559, "\n");

        builder.OpenElement(560, "div");
        builder.AddAttribute(561, "class", "risk-exposure-grid");
        builder.OpenElement(562, "label");
        builder.AddMarkupContent(563, "Date source\n");
        AddSelect(builder, 564, form.ExposureDateSource, value => form.ExposureDateSource = value, () => form.ExposureDateSource, options =>
        {
            options.OpenElement(569, "option");
            options.AddAttribute(570, "value", RiskExposureDateSource.LinkedActivityDates);
            options.AddContent(571, "Linked activity dates");
            options.CloseElement();
            options.AddMarkupContent(572, "\n");
            options.OpenElement(573, "option");
            options.AddAttribute(574, "value", RiskExposureDateSource.ManualOverride);
            options.AddContent(575, "Manual override");
            options.CloseElement();
            options.AddMarkupContent(576, "\n");
            options.OpenElement(577, "option");
            options.AddAttribute(578, "value", RiskExposureDateSource.OpenEnded);
            options.AddContent(579, "Open-ended exposure");
            options.CloseElement();
        }, ExposureSourceChanged);
        builder.CloseElement();
        builder.AddMarkupContent(580, "\n");

        builder.OpenElement(581, "label");
        builder.AddMarkupContent(582, "Exposure start\n");
        builder.OpenComponent<InputDate<DateOnly?>>(583);
        // The start date is locked only for linked-activity dates, so an open-ended window can
        // still have a start.
        builder.AddComponentParameter(584, "disabled", form.ExposureDateSource == RiskExposureDateSource.LinkedActivityDates);
        AddBinding(builder, 585, form.ExposureStartDate, value => form.ExposureStartDate = value, () => form.ExposureStartDate);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(588, "\n");

        builder.OpenElement(589, "label");
        builder.AddMarkupContent(590, "Exposure finish\n");
        builder.OpenComponent<InputDate<DateOnly?>>(591);
        // The finish date can be edited only for a manual override.
        builder.AddComponentParameter(592, "disabled", form.ExposureDateSource != RiskExposureDateSource.ManualOverride);
        AddBinding(builder, 593, form.ExposureFinishDate, value => form.ExposureFinishDate = value, () => form.ExposureFinishDate);
        builder.CloseComponent();
        builder.CloseElement();

        // The override reason field appears only for manual windows; RefreshExposureFromActivity
        // clears it otherwise.
        if (form.ExposureDateSource == RiskExposureDateSource.ManualOverride)
        {
            builder.OpenElement(596, "label");
            builder.AddAttribute(597, "class", "span-3");
            builder.AddMarkupContent(598, "\nOverride reason\n");
            builder.OpenComponent<InputTextArea>(599);
            builder.AddComponentParameter(600, "placeholder", "Explain why the exposure differs from the linked activity dates.");
            AddBinding(builder, 601, form.ExposureOverrideReason, value => form.ExposureOverrideReason = value, () => form.ExposureOverrideReason);
            builder.CloseComponent();
            builder.AddMarkupContent(604, "\n");
            builder.OpenComponent<ValidationMessage<string>>(605);
            builder.AddComponentParameter(606, "For", (Expression<Func<string>>)(() => form.ExposureOverrideReason));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(607, "\n");

        builder.OpenElement(608, "footer");
        builder.OpenElement(609, "span");
        builder.AddContent(610, ExposureWindowLabel(form));
        builder.CloseElement();
        builder.AddMarkupContent(611, "\n");
        builder.OpenElement(612, "strong");
        builder.AddContent(613, ExposureDurationLabel(form));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderActivityPicker(RenderTreeBuilder builder)
    {
        builder.OpenElement(457, "div");
        builder.AddAttribute(458, "class", "risk-v3-picker-overlay");
        builder.AddAttribute(459, "role", "dialog");
        builder.AddAttribute(460, "aria-modal", "true");
        builder.AddAttribute(461, "aria-label", "Select related project activity");
        builder.OpenElement(462, "section");
        builder.AddAttribute(463, "class", "risk-v3-picker-panel");

        builder.OpenElement(464, "header");
        builder.OpenElement(465, "div");
        builder.AddMarkupContent(466, "<strong>Select related activity</strong>");
        builder.OpenElement(467, "span");
        builder.AddContent(468, SelectedProjectLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(469, "\n");
        builder.OpenElement(470, "button");
        builder.AddAttribute(471, "type", "button");
        builder.AddAttribute(472, "title", "Close activity picker");
        builder.AddAttribute(473, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseActivityPicker));
        builder.AddContent(474, "x");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(475, "\n");

        builder.OpenElement(476, "div");
        builder.AddAttribute(477, "class", "risk-v3-picker-search");
        builder.AddMarkupContent(478, "<label>Search the selected project's schedule</label>\n");
        builder.OpenElement(479, "input");
        builder.AddAttribute(480, "value", activitySearch);
        builder.AddAttribute(481, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ActivitySearchChanged));
        builder.AddAttribute(482, "placeholder", "Type activity ID, activity name, or WBS code/name");
        builder.AddAttribute(483, "autofocus");
        builder.CloseElement();
        builder.AddMarkupContent(484, "\n");
        builder.OpenElement(485, "small");
        builder.AddContent(486, ActivityPickerHint);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(487, "\n");
        builder.AddMarkupContent(488, "<div class=\"risk-v3-picker-columns\"><span>Activity ID</span><span>Activity</span><span>WBS</span></div>\n");

        builder.OpenElement(489, "div");
        builder.AddAttribute(490, "class", "risk-v3-picker-results");
        // An empty search shows a prompt instead of listing the whole schedule.
        if (string.IsNullOrWhiteSpace(activitySearch))
        {
            builder.AddMarkupContent(491, "<div class=\"risk-v3-picker-empty\"><strong>Search to find an activity</strong><span>Enter at least 2 characters. Search uses activity ID, name and WBS.</span></div>");
        }
        else if (!FilteredActivities.Any())
        {
            builder.AddMarkupContent(492, "<div class=\"risk-v3-picker-empty\"><strong>No matching activities</strong><span>Try a different ID, description or WBS term.</span></div>");
        }
        else
        {
            foreach (var activity in FilteredActivities)
            {
                builder.OpenElement(493, "button");
                builder.AddAttribute(494, "type", "button");
                builder.AddAttribute(495, "class", form.FacadeActivityId == activity.Id ? "selected" : null);
                builder.AddAttribute(496, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectActivity(activity)));
                builder.OpenElement(497, "strong");
                builder.AddContent(498, activity.ActivityCode);
                builder.CloseElement();
                builder.OpenElement(499, "span");
                builder.AddContent(500, activity.Name);
                builder.CloseElement();
                builder.OpenElement(501, "small");
                builder.AddContent(502, ActivityWbsLabel(activity));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(503, "\n");

        builder.OpenElement(504, "footer");
        builder.OpenElement(505, "button");
        builder.AddAttribute(506, "type", "button");
        builder.AddAttribute(507, "class", "secondary-button");
        builder.AddAttribute(508, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearActivity));
        builder.AddContent(509, "Clear relationship");
        builder.CloseElement();
        builder.AddMarkupContent(510, "\n");
        builder.OpenElement(511, "button");
        builder.AddAttribute(512, "type", "button");
        builder.AddAttribute(513, "class", "secondary-button");
        builder.AddAttribute(514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseActivityPicker));
        builder.AddContent(515, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAssessment(RenderTreeBuilder builder)
    {
        builder.OpenElement(614, "div");
        builder.AddAttribute(615, "class", "risk-v2-assessment-text");
        builder.OpenElement(616, "label");
        builder.AddContent(617, "Description");
        builder.OpenComponent<InputTextArea>(618);
        AddBinding(builder, 619, form.Description, value => form.Description = value, () => form.Description);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(622, "\n");
        builder.OpenElement(623, "label");
        builder.AddContent(624, "Cause");
        builder.OpenComponent<InputTextArea>(625);
        AddBinding(builder, 626, form.Cause, value => form.Cause = value, () => form.Cause);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(629, "\n");
        builder.OpenElement(630, "label");
        builder.AddContent(631, "Consequence");
        builder.OpenComponent<InputTextArea>(632);
        AddBinding(builder, 633, form.Consequence, value => form.Consequence = value, () => form.Consequence);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(636, "\n");

        builder.OpenElement(637, "div");
        builder.AddAttribute(638, "class", "risk-v2-assessment-grid");

        builder.OpenElement(639, "section");
        builder.AddAttribute(640, "class", "risk-v2-assessment-card");
        builder.OpenElement(641, "header");
        builder.AddMarkupContent(642, "<strong>Inherent</strong>");
        builder.OpenElement(643, "span");
        builder.AddAttribute(644, "class", "risk-score " + ScoreClass(form.InherentScore));
        builder.AddContent(645, form.InherentScore);
        builder.AddContent(646, " - ");
        builder.AddContent(647, ProjectRiskService.Rating(form.InherentScore));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(648, "label");
        builder.AddContent(649, "Probability");
        AddSelect(builder, 650, form.InherentProbability, value => form.InherentProbability = value, () => form.InherentProbability, ScoreOptions(ProbabilityOptions, 655));
        builder.CloseElement();
        builder.OpenElement(658, "label");
        builder.AddContent(659, "Impact");
        AddSelect(builder, 660, form.InherentImpact, value => form.InherentImpact = value, () => form.InherentImpact, ScoreOptions(ImpactOptions, 665));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(668, "\n");

        builder.OpenElement(669, "section");
        builder.AddAttribute(670, "class", "risk-v2-assessment-card");
        builder.OpenElement(671, "header");
        builder.AddMarkupContent(672, "<strong>Residual</strong>");
        builder.OpenElement(673, "span");
        builder.AddAttribute(674, "class", "risk-score " + ScoreClass(form.ResidualScore));
        builder.AddContent(675, form.ResidualScore);
        builder.AddContent(676, " - ");
        builder.AddContent(677, ProjectRiskService.Rating(form.ResidualScore));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(678, "label");
        builder.AddContent(679, "Probability");
        AddSelect(builder, 680, form.ResidualProbability, value => form.ResidualProbability = value, () => form.ResidualProbability, ScoreOptions(ProbabilityOptions, 685));
        builder.CloseElement();
        builder.OpenElement(688, "label");
        builder.AddContent(689, "Impact");
        AddSelect(builder, 690, form.ResidualImpact, value => form.ResidualImpact = value, () => form.ResidualImpact, ScoreOptions(ImpactOptions, 695));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(698, "\n");

        builder.OpenElement(699, "section");
        builder.AddAttribute(700, "class", "risk-v2-assessment-card");
        builder.OpenElement(701, "header");
        builder.AddMarkupContent(702, "<strong>Target</strong>");
        builder.OpenElement(703, "span");
        builder.AddAttribute(704, "class", "risk-score " + ScoreClass(form.TargetScore));
        builder.AddContent(705, form.TargetScore);
        builder.AddContent(706, " - ");
        builder.AddContent(707, ProjectRiskService.Rating(form.TargetScore));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(708, "label");
        builder.AddContent(709, "Probability");
        AddSelect(builder, 710, form.TargetProbability, value => form.TargetProbability = value, () => form.TargetProbability, ScoreOptions(ProbabilityOptions, 715));
        builder.CloseElement();
        builder.OpenElement(718, "label");
        builder.AddContent(719, "Impact");
        AddSelect(builder, 720, form.TargetImpact, value => form.TargetImpact = value, () => form.TargetImpact, ScoreOptions(ImpactOptions, 725));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(728, "\n");
        // The severity cannot be typed. It always comes from probability x impact, with each from
        // 1 to 5, so scores range from 1 to 25.
        builder.AddMarkupContent(729, "<p class=\"risk-v2-score-note\">Scores and ratings are calculated automatically from Probability x Impact. Users choose the assessment descriptors; the resulting severity cannot be edited directly.</p>");
    }

    private void RenderResponse(RenderTreeBuilder builder)
    {
        builder.OpenElement(730, "div");
        builder.AddAttribute(731, "class", "risk-v2-response-grid");
        builder.OpenElement(732, "label");
        builder.AddContent(733, "Treatment plan");
        builder.OpenComponent<InputTextArea>(734);
        builder.AddComponentParameter(735, "placeholder", "Controls, mitigation measures and accountable delivery approach");
        AddBinding(builder, 736, form.TreatmentPlan, value => form.TreatmentPlan = value, () => form.TreatmentPlan);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(739, "\n");
        builder.OpenElement(740, "label");
        builder.AddContent(741, "Contingency plan");
        builder.OpenComponent<InputTextArea>(742);
        builder.AddComponentParameter(743, "placeholder", "Trigger and fallback response if the risk occurs");
        AddBinding(builder, 744, form.ContingencyPlan, value => form.ContingencyPlan = value, () => form.ContingencyPlan);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(747, "\n");

        builder.OpenElement(748, "div");
        builder.AddAttribute(749, "class", "risk-v2-response-summary");
        builder.OpenElement(750, "article");
        builder.AddMarkupContent(751, "<span>Current residual</span>");
        builder.OpenElement(752, "strong");
        builder.AddContent(753, form.ResidualScore);
        builder.AddContent(754, " - ");
        builder.AddContent(755, ProjectRiskService.Rating(form.ResidualScore));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(756, "\n");
        builder.OpenElement(757, "article");
        builder.AddMarkupContent(758, "<span>Target</span>");
        builder.OpenElement(759, "strong");
        builder.AddContent(760, form.TargetScore);
        builder.AddContent(761, " - ");
        builder.AddContent(762, ProjectRiskService.Rating(form.TargetScore));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(763, "\n");
        builder.OpenElement(764, "article");
        builder.AddMarkupContent(765, "<span>Expected reduction</span>");
        builder.OpenElement(766, "strong");
        // This is clamped at 0, so a target above the residual, for example residual 6 and target
        // 9, shows 0 points, not -3.
        builder.AddContent(767, Math.Max(0, form.ResidualScore - form.TargetScore));
        builder.AddContent(768, " points");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
#endif

    private void RenderReadOnly(RenderTreeBuilder builder, ProjectRisk risk)
    {
        builder.OpenElement(775, "div");
        builder.AddAttribute(776, "class", "risk-v2-readonly");
        builder.OpenElement(777, "div");
        builder.AddAttribute(778, "class", "risk-v2-readonly-header");
        builder.OpenElement(779, "div");
        builder.OpenElement(780, "span");
        builder.AddContent(781, risk.RiskNumber);
        builder.CloseElement();
        builder.OpenElement(782, "h2");
        builder.AddContent(783, risk.Title);
        builder.CloseElement();
        builder.OpenElement(784, "small");
        builder.AddContent(785, ActivityLabel(risk));
        builder.AddContent(786, " - ");
        builder.AddContent(787, WbsLabel(risk));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(788, "div");
        builder.AddAttribute(789, "class", "risk-v2-score-flow");
        builder.OpenElement(790, "span");
        builder.AddAttribute(791, "class", "risk-score " + ScoreClass(risk.InherentScore));
        builder.AddContent(792, risk.InherentScore);
        builder.CloseElement();
        builder.AddMarkupContent(793, "<span>></span>");
        builder.OpenElement(794, "span");
        builder.AddAttribute(795, "class", "risk-score " + ScoreClass(risk.ResidualScore));
        builder.AddContent(796, risk.ResidualScore);
        builder.CloseElement();
        builder.AddMarkupContent(797, "<span>></span>");
        builder.OpenElement(798, "span");
        builder.AddAttribute(799, "class", "risk-score " + ScoreClass(risk.TargetScore));
        builder.AddContent(800, risk.TargetScore);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(801, "\n");

        builder.OpenElement(802, "div");
        builder.AddAttribute(803, "class", "risk-v2-readonly-grid");
        builder.OpenElement(804, "article");
        builder.AddMarkupContent(805, "<span>Status</span>");
        builder.OpenElement(806, "strong");
        builder.AddContent(807, risk.Status);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(808, "article");
        builder.AddMarkupContent(809, "<span>Category</span>");
        builder.OpenElement(810, "strong");
        builder.AddContent(811, risk.Category);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(812, "article");
        builder.AddMarkupContent(813, "<span>Owner</span>");
        builder.OpenElement(814, "strong");
        builder.AddContent(815, risk.RiskOwner);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(816, "article");
        builder.AddMarkupContent(817, "<span>Review due</span>");
        builder.OpenElement(818, "strong");
        builder.AddContent(819, risk.ReviewDueDate?.ToString("dd MMM yyyy") ?? "-");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(820, "\n");
        builder.OpenElement(821, "article");
        builder.AddMarkupContent(822, "<span>Exposure status</span>");
        builder.OpenElement(823, "strong");
        builder.AddContent(824, ProjectRiskService.ExposureStatus(risk, Today));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(825, "article");
        builder.AddMarkupContent(826, "<span>Exposure window</span>");
        builder.OpenElement(827, "strong");
        builder.AddContent(828, ExposureWindowLabel(risk));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(829, "article");
        builder.AddMarkupContent(830, "<span>Duration</span>");
        builder.OpenElement(831, "strong");
        builder.AddContent(832, ExposureDurationLabel(risk));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(833, "article");
        builder.AddMarkupContent(834, "<span>Date source</span>");
        builder.OpenElement(835, "strong");
        builder.AddContent(836, ExposureSourceLabel(risk.ExposureDateSource));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(837, "\n");

        builder.OpenElement(838, "div");
        builder.AddAttribute(839, "class", "risk-v2-readonly-text");
        builder.OpenElement(840, "article");
        builder.AddMarkupContent(841, "<span>Description</span>");
        builder.OpenElement(842, "p");
        builder.AddContent(843, risk.Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(844, "article");
        builder.AddMarkupContent(845, "<span>Cause</span>");
        builder.OpenElement(846, "p");
        builder.AddContent(847, risk.Cause);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(848, "article");
        builder.AddMarkupContent(849, "<span>Consequence</span>");
        builder.OpenElement(850, "p");
        builder.AddContent(851, risk.Consequence);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(852, "\n");

        builder.OpenElement(853, "div");
        builder.AddAttribute(854, "class", "risk-v2-readonly-text two");
        builder.OpenElement(855, "article");
        builder.AddMarkupContent(856, "<span>Treatment plan</span>");
        builder.OpenElement(857, "p");
        builder.AddContent(858, risk.TreatmentPlan);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(859, "article");
        builder.AddMarkupContent(860, "<span>Contingency plan</span>");
        builder.OpenElement(861, "p");
        builder.AddContent(862, risk.ContingencyPlan);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderActionsTab(RenderTreeBuilder builder, ProjectRisk risk)
    {
        builder.OpenElement(863, "div");
        builder.AddAttribute(864, "class", "risk-v2-tab-layout");
        builder.OpenElement(865, "div");
        builder.AddAttribute(866, "class", "risk-v2-tab-heading");
        builder.OpenElement(867, "div");
        builder.AddMarkupContent(868, "<strong>Treatment actions</strong>");
        builder.OpenElement(869, "span");
        builder.AddContent(870, risk.RiskNumber);
        builder.AddContent(871, " - ");
        builder.AddContent(872, risk.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(873, "\n");

        builder.OpenComponent<EditForm>(874);
        builder.AddComponentParameter(875, "Model", actionForm);
        builder.AddComponentParameter(876, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, AddActionAsync));
        builder.AddComponentParameter(877, "ChildContent", (RenderFragment<EditContext>)ActionFormContent);
        builder.CloseComponent();
        builder.AddMarkupContent(926, "\n");

        builder.OpenElement(927, "div");
        builder.AddAttribute(928, "class", "risk-v2-subtable");
        builder.OpenElement(929, "table");
        builder.AddMarkupContent(930, "<thead><tr><th>No.</th><th>Action</th><th>Owner</th><th>Status</th><th>Due</th></tr></thead>");
        builder.OpenElement(931, "tbody");
        // With nullable due dates, actions without a due date sort first.
        foreach (var action in risk.TreatmentActions.Where(x => !x.IsArchived).OrderBy(x => x.DueDate))
        {
            builder.OpenElement(932, "tr");
            builder.OpenElement(933, "td");
            builder.AddContent(934, action.ActionNumber);
            builder.CloseElement();
            builder.OpenElement(935, "td");
            builder.AddContent(936, action.Description);
            builder.OpenElement(937, "small");
            builder.AddContent(938, action.EvidenceOrNotes);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(939, "td");
            builder.AddContent(940, action.ActionOwner);
            builder.CloseElement();
            builder.OpenElement(941, "td");
            builder.AddContent(942, action.Status);
            builder.CloseElement();
            builder.OpenElement(943, "td");
            builder.AddContent(944, action.DueDate?.ToString("dd MMM yy") ?? "-");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

#if false
    private void RenderActionForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(878);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(879);
        builder.CloseComponent();
        builder.OpenElement(880, "div");
        builder.AddAttribute(881, "class", "risk-v2-action-form");

        builder.OpenElement(882, "label");
        builder.AddContent(883, "No.");
        builder.OpenComponent<InputText>(884);
        builder.AddComponentParameter(885, "readonly", true);
        AddBinding(builder, 886, actionForm.ActionNumber, value => actionForm.ActionNumber = value, () => actionForm.ActionNumber);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(889, "label");
        builder.AddContent(890, "Owner");
        builder.OpenComponent<InputText>(891);
        AddBinding(builder, 892, actionForm.ActionOwner, value => actionForm.ActionOwner = value, () => actionForm.ActionOwner);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(895, "label");
        builder.AddContent(896, "Status");
        AddSelect(builder, 897, actionForm.Status, value => actionForm.Status = value, () => actionForm.Status, EnumOptions(actionStatuses, 902));
        builder.CloseElement();

        builder.OpenElement(905, "label");
        builder.AddContent(906, "Due");
        builder.OpenComponent<InputDate<DateOnly?>>(907);
        AddBinding(builder, 908, actionForm.DueDate, value => actionForm.DueDate = value, () => actionForm.DueDate);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(911, "label");
        builder.AddAttribute(912, "class", "span-2");
        builder.AddContent(913, "Action");
        builder.OpenComponent<InputTextArea>(914);
        AddBinding(builder, 915, actionForm.Description, value => actionForm.Description = value, () => actionForm.Description);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(918, "label");
        builder.AddAttribute(919, "class", "span-2");
        builder.AddContent(920, "Evidence / notes");
        builder.OpenComponent<InputTextArea>(921);
        AddBinding(builder, 922, actionForm.EvidenceOrNotes, value => actionForm.EvidenceOrNotes = value, () => actionForm.EvidenceOrNotes);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(925, "<button class=\"button\" type=\"submit\">+ Add action</button>");
        builder.CloseElement();
    }
#endif

    private void RenderReviewsTab(RenderTreeBuilder builder, ProjectRisk risk)
    {
        builder.OpenElement(945, "div");
        builder.AddAttribute(946, "class", "risk-v2-tab-layout");
        builder.OpenElement(947, "div");
        builder.AddAttribute(948, "class", "risk-v2-tab-heading");
        builder.OpenElement(949, "div");
        builder.AddMarkupContent(950, "<strong>Review and reassess</strong>");
        builder.OpenElement(951, "span");
        builder.AddContent(952, risk.RiskNumber);
        builder.AddContent(953, " - ");
        builder.AddContent(954, risk.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(955, "\n");

        builder.OpenElement(956, "div");
        builder.AddAttribute(957, "class", "risk-v2-review-form");
        builder.OpenElement(958, "label");
        builder.AddContent(959, "Reviewer");
        builder.OpenComponent<InputText>(960);
        AddBinding(builder, 961, reviewer, value => reviewer = value, () => reviewer);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(964, "label");
        builder.AddContent(965, "Status");
        AddSelect(builder, 966, reviewStatus, value => reviewStatus = value, () => reviewStatus, EnumOptions(statuses, 971));
        builder.CloseElement();

        builder.OpenElement(974, "label");
        builder.AddContent(975, "Probability");
        builder.OpenElement(976, "select");
        builder.AddAttribute(977, "value", reviewProbability);
        // A null value parses as 1. Only the option values 1 to 5 are offered.
        builder.AddAttribute(978, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => reviewProbability = int.Parse(e.Value?.ToString() ?? "1")));
        ScoreOptions(ProbabilityOptions, 979)(builder);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(982, "label");
        builder.AddContent(983, "Impact");
        builder.OpenElement(984, "select");
        builder.AddAttribute(985, "value", reviewImpact);
        builder.AddAttribute(986, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => reviewImpact = int.Parse(e.Value?.ToString() ?? "1")));
        ScoreOptions(ImpactOptions, 987)(builder);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(990, "label");
        builder.AddAttribute(991, "class", "span-2");
        builder.AddContent(992, "Review note");
        builder.OpenComponent<InputTextArea>(993);
        AddBinding(builder, 994, reviewNote, value => reviewNote = value, () => reviewNote);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(997, "button");
        builder.AddAttribute(998, "class", "button");
        builder.AddAttribute(999, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddReviewAsync));
        builder.AddContent(1000, "Record review");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1001, "\n");

        builder.OpenElement(1002, "div");
        builder.AddAttribute(1003, "class", "risk-v2-history");
        foreach (var review in risk.ReviewHistory.OrderByDescending(x => x.ReviewedAtUtc))
        {
            // The score is recomputed from the stored probability and impact of each review. For
            // example, 4 x 3 = 12 shows "12 / " followed by its rating.
            var score = review.ResidualProbability * review.ResidualImpact;
            builder.OpenElement(1004, "article");
            builder.OpenElement(1005, "div");
            builder.OpenElement(1006, "strong");
            builder.AddContent(1007, review.Status);
            builder.CloseElement();
            builder.OpenElement(1008, "span");
            builder.AddContent(1009, score);
            builder.AddContent(1010, " / ");
            builder.AddContent(1011, ProjectRiskService.Rating(score));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(1012, "p");
            builder.AddContent(1013, review.ReviewNote);
            builder.CloseElement();
            builder.OpenElement(1014, "small");
            builder.AddContent(1015, review.ReviewedBy);
            builder.AddContent(1016, " - ");
            // ToLocalTime converts to the server process's time zone, because interactive server
            // components run on the server.
            builder.AddContent(1017, review.ReviewedAtUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This helper uses three sequence numbers, sequence to sequence + 2. Callers leave gaps after
    /// each call, for example 388 then 391, so that numbers stay fixed per position for render
    /// diffing.
    /// </summary>
    private void AddBinding<TValue>(RenderTreeBuilder builder, int sequence, TValue value, Action<TValue> set, Expression<Func<TValue>> expression, Func<Task>? after = null)
    {
        builder.AddComponentParameter(sequence, "Value", value);
        builder.AddComponentParameter(sequence + 1, "ValueChanged", EventCallback.Factory.Create<TValue>(this, async changed =>
        {
            set(changed);
            // The follow-up, such as a reload, runs only after the value is stored, so it sees the
            // new value.
            if (after is not null) await after();
        }));
        builder.AddComponentParameter(sequence + 2, "ValueExpression", expression);
    }

    /// <summary>
    /// This helper reserves sequence to sequence + 4: the component, three binding parameters and
    /// the options. Callers leave the next free number at sequence + 5.
    /// </summary>
    private void AddSelect<TValue>(RenderTreeBuilder builder, int sequence, TValue value, Action<TValue> set, Expression<Func<TValue>> expression, RenderFragment options, Func<Task>? after = null)
    {
        builder.OpenComponent<InputSelect<TValue>>(sequence);
        AddBinding(builder, sequence + 1, value, set, expression, after);
        builder.AddComponentParameter(sequence + 4, "ChildContent", options);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each option's value and text come from the enum value, so the bound string or enum receives
    /// the member name.
    /// </summary>
    private static RenderFragment EnumOptions<TEnum>(IEnumerable<TEnum> values, int sequence) => builder =>
    {
        foreach (var value in values)
        {
            // Reusing one sequence number inside a loop is normal; each iteration yields a sibling
            // frame.
            builder.OpenElement(sequence, "option");
            builder.AddAttribute(sequence + 1, "value", value);
            builder.AddContent(sequence + 2, value);
            builder.CloseElement();
        }
    };

    private static RenderFragment ScoreOptions((int Value, string Label)[] options, int sequence) => builder =>
    {
        foreach (var option in options)
        {
            builder.OpenElement(sequence, "option");
            builder.AddAttribute(sequence + 1, "value", option.Value);
            builder.AddContent(sequence + 2, option.Label);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// This is a local attribute class so that the page declares interactive server rendering
    /// through the attribute used on the class.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
