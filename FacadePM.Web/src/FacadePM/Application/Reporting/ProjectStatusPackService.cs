/*
 * Builds the status pack of one project as of a report date without changing any record.
 * GenerateAsync checks the project, then works through schedule, commercial, resource, quality,
 * safety, risk and document control in that order. Each step reads its source service or query and
 * feeds three shared lists through the local Section, Action and Warn helpers. Once every area has
 * run, the action rows are sorted by area, severity, due date and item, then counted per area.
 * They are placed with the header, sections and warnings in a report whose Markdown and CSV texts
 * are added last by a with expression. Due and OpenDocumentControlAsync are internal so that the
 * dashboard export pack words and counts document control records the same way.
 */
using System.Globalization;
using System.Text;
using FacadePM.Application.Dashboard;
using FacadePM.Application.Documents;
using FacadePM.Application.Quality;
using FacadePM.Application.Resources;
using FacadePM.Application.Risk;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using static FacadePM.Application.Reporting.ReportPackText;

namespace FacadePM.Application.Reporting;

public sealed class ProjectStatusPackFilter
{
    public int? ProjectId { get; set; }
    /// <summary>
    /// Defaults to the server's local date; every overdue and due-soon test in the pack compares
    /// against it.
    /// </summary>
    public DateOnly ReportDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
}

public sealed record ProjectStatusPackHeader
{
    public string ProjectName { get; init; } = string.Empty;
    public string ProjectNumber { get; init; } = string.Empty;
    public string ClientName { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public ProjectStatus? Status { get; init; }
    public DateOnly ReportDate { get; init; }
    public DateOnly? PlannedStart { get; init; }
    public DateOnly? PlannedFinish { get; init; }
    /// <summary>Mean percent complete (0-100, 2 dp) of the active activities that are not cancelled; 0 with none.</summary>
    public decimal CurrentProgressPercent { get; init; }
}

/// <summary>Action rows per area, and the number of warnings.</summary>
public sealed record ProjectStatusPackSummary
{
    /// <summary>
    /// Each count is taken from the sorted action rows by area name.
    /// </summary>
    public int ScheduleActionCount { get; init; }
    public int ResourceActionCount { get; init; }
    public int QualityActionCount { get; init; }
    public int SafetyActionCount { get; init; }
    public int DocumentControlActionCount { get; init; }
    public int RiskActionCount { get; init; }
    /// <summary>
    /// Set after the final OVERDUE_ACTIONS check, so it includes that warning.
    /// </summary>
    public int WarningCount { get; init; }
}

/// <summary>
/// Value is already text, because the Section helper passes counts and preformatted amounts or
/// dates through ToString.
/// </summary>
public sealed record ProjectStatusPackSectionSummary(string Section, string Metric, string Value, string Notes);

/// <summary>Area: Schedule, Resource, Quality, Safety, Risk or Document control. Severity: Critical, Extreme, High, Medium or Low.</summary>
public sealed record ProjectStatusPackActionRow(string Area, string Severity, string Item, string Owner, DateOnly? DueDate, string Status, string SourceReference, string Notes);

/// <summary>
/// Built in two steps: GenerateAsync fills the structured fields, then a with copy adds the three
/// texts, which stay null on the first instance.
/// </summary>
public sealed record ProjectStatusPackReport
{
    public ProjectStatusPackHeader Header { get; init; } = new();
    public ProjectStatusPackSummary Summary { get; init; } = new();
    public IReadOnlyList<ProjectStatusPackSectionSummary> SectionSummaries { get; init; } = [];
    public IReadOnlyList<ReportPackWarning> Warnings { get; init; } = [];
    public IReadOnlyList<ProjectStatusPackActionRow> ActionRows { get; init; } = [];
    public string? MarkdownReportText { get; init; }
    public string? SummaryCsvText { get; init; }
    public string? ActionRiskCsvText { get; init; }
}

/// <summary>An open document, RFI or submittal (Register "Document", "RFI" or "Submittal").</summary>
internal sealed record OpenRegisterItem(string Register, string ProjectNumber, string Reference, string Title, string Status, string ResponsibleParty, DateOnly? DueDate);

/// <summary>
/// The read-only status pack of one active project as of a report date: schedule (engine run at
/// the report date), commercial, resource, quality, safety, risk and document control sections,
/// the actions and risks needing attention, warnings, and Markdown and CSV text. Overdue means
/// due before the report date. Nothing is written.
/// </summary>
public sealed class ProjectStatusPackService(
    IDbContextFactory<FacadePmDbContext> dbFactory,
    ProjectScheduleCalculationService scheduleCalculation,
    WorkingDayService workingDays,
    DashboardMetricsService dashboardMetrics,
    ResourceAwarePlanningReviewService resourceReview,
    QualityInspectionService inspections,
    QualityDefectService defects,
    ItpHandoverService itpItems)
{
    /// <summary>Open document control records due within this many days of the report date are actions.</summary>
    public const int DueSoonDays = 7;

    /// <summary>
    /// Sort order of action rows by area. The strings must equal the area names passed to Action
    /// and Count; any other name gets index -1 and sorts first.
    /// </summary>
    private static readonly string[] Areas = ["Schedule", "Resource", "Quality", "Safety", "Risk", "Document control"];
    /// <summary>
    /// Sort order of severity within an area; severity text not in this list, such as an enum name
    /// that differs from these, gets index -1 and sorts ahead of Critical.
    /// </summary>
    private static readonly string[] Severities = ["Critical", "Extreme", "High", "Medium", "Low"];

    /// <summary>Throws InvalidOperationException when no project is chosen, or it is unknown or archived.</summary>
    public async Task<ProjectStatusPackReport> GenerateAsync(ProjectStatusPackFilter filter)
    {
        // Checked before a context is opened; the project lookup that follows also excludes
        // archived projects.
        if (filter.ProjectId is not { } projectId)
            throw new InvalidOperationException("Select a project to generate the project status pack.");
        var date = filter.ReportDate;
        await using var db = await dbFactory.CreateDbContextAsync();
        var project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(item => item.Id == projectId && !item.IsArchived)
            ?? throw new InvalidOperationException($"Project {projectId} was not found or is archived.");

        var sections = new List<ProjectStatusPackSectionSummary>();
        var actions = new List<ProjectStatusPackActionRow>();
        var warnings = new List<ReportPackWarning>();
        // Section formats its value with ToString, so counts and preformatted strings share one
        // column.
        void Section(string section, string metric, object value, string notes) => sections.Add(new(section, metric, value.ToString() ?? "", notes));
        // Action turns a null owner into an empty string and writes the status, usually an enum,
        // as its name.
        void Action(string area, string severity, string item, string? owner, DateOnly? due, object status, string source, string notes) =>
            actions.Add(new(area, severity, item, owner ?? "", due, status.ToString() ?? "", source, notes));
        // Only a true condition adds the warning; the message is still built either way, because
        // the argument is evaluated before the call.
        void Warn(bool when, string code, string message) { if (when) warnings.Add(new(code, message)); }
        // A null due date compares false, so undated items are never overdue; with report date D,
        // a due date of D-1 is overdue and D is not.
        bool Overdue(DateOnly? due) => due < date;

        // Schedule: the engine at the report date gives critical flags, float and the calculated finish.
        var schedule = CriticalPathService.Build(await scheduleCalculation.CalculateAsync(projectId, dataDate: date), workingDays);
        var activities = schedule.Calculation.Input.Activities;
        // Keyed by activity id; ToDictionary throws if the path rows repeat an id.
        var pathRows = schedule.Activities.ToDictionary(row => row.ActivityId);
        // Only activities not done by ScheduleActivityQuery.IsDone can raise schedule actions or
        // count as overdue or late.
        var live = activities.Where(activity => !ScheduleActivityQuery.IsDone(activity)).ToList();
        foreach (var activity in live)
        {
            // An activity without a path row is treated as not critical and labelled Not
            // calculated.
            var path = pathRows.GetValueOrDefault(activity.Id);
            var critical = path is { IsCritical: true } or { IsNearCritical: true };
            // The first matching condition wins, so an activity gets at most one schedule action:
            // passed planned finish, then missed planned start, then Delayed status. A not-started
            // activity planned from D-5 to D-1 is reported as Planned finish passed, dated D-1.
            var (issue, due) = activity.PlannedFinishDate < date ? ("Planned finish passed", activity.PlannedFinishDate)
                : activity.ActualStartDate is null && activity.PlannedStartDate < date ? ("Not started by its planned start", activity.PlannedStartDate)
                : activity.Status == ActivityStatus.Delayed ? ("Reported delayed", activity.PlannedFinishDate)
                : (null, default);
            if (issue is null) continue;
            // Critical or near-critical activities rate High; otherwise a passed finish rates
            // Medium, and a late start or reported delay rates Low.
            Action("Schedule", critical ? "High" : activity.PlannedFinishDate < date ? "Medium" : "Low", $"{activity.ActivityCode} {activity.Name}", activity.ResponsibleParty,
                due, activity.Status, activity.ActivityCode, $"{issue}; {Percent(activity.PercentComplete)} complete; {path?.FloatStatusLabel ?? "Not calculated"}.");
        }
        // Cancelled activities are left out of the progress average; complete values of 40, 55 and
        // 100 give 65.00, and a project with none reports 0. Math.Round rounds midpoints to even.
        var measured = activities.Where(activity => activity.Status != ActivityStatus.Cancelled).ToList();
        var progress = measured.Count == 0 ? 0m : Math.Round(measured.Average(activity => activity.PercentComplete), 2);
        Section("Schedule", "Activities", activities.Count, $"{activities.Count(a => a.Status == ActivityStatus.Complete)} complete, {activities.Count(a => a.Status == ActivityStatus.InProgress)} in progress; average progress {Percent(progress)}");
        // This count and the late start count test their conditions separately, so an activity
        // late both to start and to finish adds to both, although it gets only one action.
        Section("Schedule", "Overdue finishes", live.Count(a => a.PlannedFinishDate < date), $"Not complete with a planned finish before {Date(date)}");
        Section("Schedule", "Late starts", live.Count(a => a.ActualStartDate is null && a.PlannedStartDate < date), "Not started with the planned start passed");
        Section("Schedule", "Critical / near critical", $"{schedule.CriticalActivityCount} / {schedule.NearCriticalActivityCount}", $"Calendar {schedule.CalendarName}; data date {Date(date)}");
        // When the engine gives no earliest finish, the value prints as n/a.
        Section("Schedule", "Calculated finish", schedule.ProjectEarliestFinish is { } finish ? Date(finish) : "n/a", $"Planned finish {Date(project.PlannedFinishDate)}");
        Warn(activities.Count == 0, "NO_ACTIVITIES", "The project has no active activities to report.");
        // A must-finish date, when set, replaces the planned finish as the limit, and the warning
        // text names which of the two applied.
        var finishLimit = project.MustFinishDate ?? project.PlannedFinishDate;
        // If either date is null the lifted comparison is false, and no warning is added.
        Warn(schedule.ProjectEarliestFinish > finishLimit, "FINISH_AFTER_PLANNED",
            $"Calculated finish {Date(schedule.ProjectEarliestFinish)} is after the {(project.MustFinishDate is null ? "planned" : "must")} finish date {Date(finishLimit)}.");
        // Engine warnings are collapsed per code to the first message plus a count, so three
        // warnings with one code become that code's first message followed by (+2 more).
        warnings.AddRange(schedule.Warnings.GroupBy(warning => warning.Code).Select(group =>
            new ReportPackWarning(group.Key, group.Count() == 1 ? group.First().Message : $"{group.First().Message} (+{group.Count() - 1} more)")));

        // Commercial: the dashboard totals of the project.
        var money = await dashboardMetrics.GetMetricsAsync(projectId);
        Section("Commercial", "Revised budget", Money(money.TotalRevisedBudget), $"Original {Money(money.TotalOriginalBudget)}");
        Section("Commercial", "Forecast final cost", Money(money.TotalForecastFinalCost), $"Committed {Money(money.TotalCommittedCost)}; actual {Money(money.TotalActualCost)}");
        Section("Commercial", "Forecast margin", Money(money.ForecastMarginAmount), "Revised budget minus forecast final cost");
        Section("Commercial", "Claimed / certified / paid", $"{Money(money.TotalClaimedAmount)} / {Money(money.TotalCertifiedAmount)} / {Money(money.TotalPaidAmount)}",
            $"Outstanding {Money(money.TotalOutstandingAmount)}; unclaimed progress {Money(money.UnclaimedCompletedValue)}");
        Section("Commercial", "Cash flow forecast net", Money(money.CashFlowForecastNet), $"Revenue {Money(money.CashFlowForecastRevenue)}; cost {Money(money.CashFlowForecastCost)}");
        // The margin is negated so the excess shows as a positive amount.
        Warn(money.ForecastMarginAmount < 0, "NEGATIVE_MARGIN", $"Forecast final cost exceeds the revised budget by {Money(-money.ForecastMarginAmount)}.");

        // Resources: the resource-aware planning review from the report date.
        var review = await resourceReview.GenerateAsync(new ResourceAwarePlanningFilter { ProjectId = projectId, DateFrom = date });
        // Each activity the review flags as missing an allocation becomes an action due at its
        // planned start; Critical or Near critical float labels rate High, all others Medium.
        foreach (var row in review.Activities.Where(row => row.IsMissingAllocation))
            Action("Resource", row.FloatStatusLabel is "Critical" or "Near critical" ? "High" : "Medium", $"{row.ActivityCode} {row.ActivityName}", row.ResponsibleParty,
                row.PlannedStart, row.Status, row.ActivityCode, row.ReviewNotes);
        // Each overloaded period becomes a High action dated from its start, with the allocated
        // quantity and the capacity in the notes.
        foreach (var period in review.Periods.Where(period => period.IsOverloaded))
            Action("Resource", "High", $"Period {period.PeriodLabel}", null, period.PeriodStart, period.ReviewLabel, period.PeriodLabel,
                $"Allocated {ResourcePlanningMath.Quantity(period.TotalAllocatedQuantity)} against capacity {ResourcePlanningMath.Quantity(period.AvailableCapacity)}.");
        var resources = review.Summary;
        Section("Resource", "Activities reviewed", resources.ActivePlannedActivitiesReviewed, $"{Date(review.DateFrom)} to {Date(review.DateTo)}");
        Section("Resource", "Without allocations", resources.ActivitiesWithoutAllocations, $"{resources.CriticalOrNearCriticalActivitiesWithoutAllocations} critical or near critical");
        Section("Resource", "High-demand periods", resources.HighDemandPeriods, $"Total planned demand {ResourcePlanningMath.Quantity(resources.TotalPlannedResourceDemand)}");
        // The RESOURCE_ prefix keeps review codes apart from this pack's own codes and matches the
        // prefix the dashboard export pack uses.
        warnings.AddRange(review.Warnings.Select(warning => new ReportPackWarning("RESOURCE_" + warning.Code, warning.Message)));

        // Quality: inspections past their date, open defects / NCRs, rejected or late ITP items.
        var inspectionList = (await inspections.ListAsync(new QualityInspectionFilter { ProjectId = projectId })).ToList();
        // Open defects are those Open, In review or Rectification required; each one becomes an
        // action whatever its date.
        var openDefects = (await defects.ListAsync(new QualityDefectFilter { ProjectId = projectId }))
            .Where(defect => defect.Status is QualityDefectStatus.Open or QualityDefectStatus.InReview or QualityDefectStatus.RectificationRequired).ToList();
        // Open ITP and handover items include Rejected ones, which need resubmission.
        var openItems = (await itpItems.ListAsync(new ItpHandoverFilter { ProjectId = projectId }))
            .Where(item => item.Status is ItpHandoverStatus.NotStarted or ItpHandoverStatus.InProgress or ItpHandoverStatus.Submitted or ItpHandoverStatus.Rejected).ToList();
        // The or belongs to the pattern, so the date test applies to both Planned and InProgress;
        // an inspection dated on the report date is not yet late.
        foreach (var inspection in inspectionList.Where(item => item.Status is QualityInspectionStatus.Planned or QualityInspectionStatus.InProgress && item.InspectionDate < date))
            Action("Quality", "Medium", $"{inspection.InspectionNumber} {inspection.InspectionType}", inspection.InspectorName, inspection.InspectionDate, inspection.Status,
                inspection.InspectionNumber, "Inspection date passed; not completed.");
        // Severity is the defect's enum name; the notes join the due text with the corrective
        // action when one is recorded.
        foreach (var defect in openDefects)
            Action("Quality", defect.Severity.ToString(), $"{defect.DefectNumber} {defect.DefectType}: {defect.Description}", defect.ResponsibleParty, defect.TargetCloseDate,
                defect.Status, defect.DefectNumber, Due(defect.TargetCloseDate, date) + (string.IsNullOrWhiteSpace(defect.CorrectiveAction) ? "" : $"; {defect.CorrectiveAction}"));
        // Only rejected or overdue items become actions. Rejections and hold points rate High, and
        // a rejected item's notes ask for resubmission instead of giving its due text.
        foreach (var item in openItems.Where(item => item.Status == ItpHandoverStatus.Rejected || Overdue(item.TargetDate)))
            Action("Quality", item.Status == ItpHandoverStatus.Rejected || item.ItemType == ItpHandoverItemType.ItpHoldPoint ? "High" : "Medium", $"{item.ItemNumber} {item.Title}",
                item.ResponsibleParty, item.TargetDate, item.Status, item.ItemNumber, item.Status == ItpHandoverStatus.Rejected ? "Rejected; resubmission needed." : Due(item.TargetDate, date));
        Section("Quality", "Inspections", inspectionList.Count,
            $"{inspectionList.Count(i => i.Result == QualityInspectionResult.Failed)} failed, {inspectionList.Count(i => i.Result == QualityInspectionResult.Pending)} awaiting a result");
        // The High-or-above test relies on the enum order placing Critical above High.
        Section("Quality", "Open defects / NCRs", openDefects.Count,
            $"{openDefects.Count(d => Overdue(d.TargetCloseDate))} past target close; {openDefects.Count(d => d.Severity >= QualityDefectSeverity.High)} high or critical");
        Section("Quality", "Open ITP / handover items", openItems.Count,
            $"{openItems.Count(i => Overdue(i.TargetDate))} past target date; {openItems.Count(i => i.Status == ItpHandoverStatus.Rejected)} rejected");
        Warn(openDefects.Any(d => d.Severity == QualityDefectSeverity.Critical), "CRITICAL_DEFECTS",
            $"{openDefects.Count(d => d.Severity == QualityDefectSeverity.Critical)} critical defect(s) / NCR(s) are open.");

        // Safety: open follow-up actions, and open observations that have none.
        var observations = await db.SafetyObservations.AsNoTracking()
            .Where(item => item.ProjectId == projectId && !item.IsArchived
                && (item.Status == SafetyObservationStatus.Open || item.Status == SafetyObservationStatus.InReview || item.Status == SafetyObservationStatus.ActionRequired))
            .OrderBy(item => item.ObservationNumber).ToListAsync();
        // Actions are limited by their own status and by their observation not being archived, but
        // not by the observation's status; the observation is included for its severity and
        // number.
        var safetyActions = await db.SafetyActions.AsNoTracking().Include(item => item.SafetyObservation)
            .Where(item => item.ProjectId == projectId && !item.IsArchived && !item.SafetyObservation!.IsArchived
                && (item.Status == SafetyActionStatus.Open || item.Status == SafetyActionStatus.InProgress))
            .OrderBy(item => item.ActionNumber).ToListAsync();
        // Each open action takes its observation's severity, and its source reference joins the
        // observation and action numbers.
        foreach (var action in safetyActions)
            Action("Safety", action.SafetyObservation!.Severity.ToString(), $"{action.ActionNumber} {action.Description}", action.ResponsibleParty, action.DueDate, action.Status,
                $"{action.SafetyObservation.ObservationNumber}/{action.ActionNumber}", Due(action.DueDate, date));
        // An open observation with no open action of its own gets an action row itself; All over
        // an empty list is true, so with no open actions every open observation qualifies.
        foreach (var observation in observations.Where(item => safetyActions.All(action => action.SafetyObservationId != item.Id)))
            Action("Safety", observation.Severity.ToString(), $"{observation.ObservationNumber} {observation.ObservationType}: {observation.Description}", observation.ResponsibleParty,
                observation.DueDate, observation.Status, observation.ObservationNumber, "No open follow-up action; " + Due(observation.DueDate, date));
        Section("Safety", "Open observations", observations.Count,
            $"{observations.Count(o => o.Severity >= SafetySeverity.High)} high or critical; {observations.Count(o => o.ObservationType == SafetyObservationType.NearMiss)} near misses");
        Section("Safety", "Open safety actions", safetyActions.Count, $"{safetyActions.Count(a => Overdue(a.DueDate))} past due");
        Warn(observations.Any(o => o.Severity == SafetySeverity.Critical), "CRITICAL_SAFETY",
            $"{observations.Count(o => o.Severity == SafetySeverity.Critical)} critical safety observation(s) are open.");

        // Risks: open threats rated High or Extreme or with a review overdue, and late treatment actions.
        var risks = await db.ProjectRisks.AsNoTracking()
            .Where(item => item.ProjectId == projectId && !item.IsArchived && item.Status != RiskStatus.Closed)
            .OrderBy(item => item.RiskNumber).ToListAsync();
        // Treatment actions count while they are neither Completed nor Cancelled and their risk is
        // neither archived nor closed.
        var riskActions = await db.RiskTreatmentActions.AsNoTracking().Include(item => item.ProjectRisk)
            .Where(item => item.ProjectId == projectId && !item.IsArchived && !item.ProjectRisk!.IsArchived && item.ProjectRisk.Status != RiskStatus.Closed
                && item.Status != RiskActionStatus.Completed && item.Status != RiskActionStatus.Cancelled)
            .OrderBy(item => item.ActionNumber).ToListAsync();
        // A risk becomes an action when it is a threat with a residual score of 12 or more, or
        // when any risk, opportunities included, has a review due before the report date; an
        // opportunity scoring 16 with a future review is left out.
        foreach (var risk in risks.Where(risk => (risk.Category != RiskCategory.Opportunity && risk.ResidualScore >= 12) || Overdue(risk.ReviewDueDate)))
            Action("Risk", ProjectRiskService.Rating(risk.ResidualScore), $"{risk.RiskNumber} {risk.Title}", risk.RiskOwner, risk.ReviewDueDate, risk.Status, risk.RiskNumber,
                $"{risk.Category}; residual score {risk.ResidualScore}" + (Overdue(risk.ReviewDueDate) ? "; review overdue" : ""));
        // Only overdue treatment actions are listed, each with its risk's rating; the lowered due
        // text reads, for example, Treatment action overdue by 3 day(s).
        foreach (var action in riskActions.Where(action => Overdue(action.DueDate)))
            Action("Risk", ProjectRiskService.Rating(action.ProjectRisk!.ResidualScore), $"{action.ActionNumber} {action.Description}", action.ActionOwner, action.DueDate, action.Status,
                $"{action.ProjectRisk.RiskNumber}/{action.ActionNumber}", "Treatment action " + Due(action.DueDate, date).ToLowerInvariant());
        var threats = risks.Where(risk => risk.Category != RiskCategory.Opportunity).ToList();
        // The average residual score prints with at most one decimal: scores of 8, 12 and 15 give
        // 11.7, and no risks give 0.
        Section("Risk", "Open risks", risks.Count,
            $"{risks.Count - threats.Count} opportunities; average residual score {(risks.Count == 0 ? 0 : risks.Average(r => r.ResidualScore)).ToString("0.#", CultureInfo.InvariantCulture)}");
        Section("Risk", "High / extreme", threats.Count(r => r.ResidualScore >= 12), "Residual score 12 or more");
        Section("Risk", "Overdue reviews", risks.Count(r => Overdue(r.ReviewDueDate)), $"Review due before {Date(date)}");
        Section("Risk", "Overdue treatment actions", riskActions.Count(a => Overdue(a.DueDate)), $"{riskActions.Count} open action(s)");
        // Extreme is counted among threats only, at a residual score of 20 or more.
        Warn(threats.Any(r => r.ResidualScore >= 20), "EXTREME_RISKS", $"{threats.Count(r => r.ResidualScore >= 20)} open risk(s) rate Extreme (residual score 20 or more).");

        // Document control: open records due within the window or overdue.
        var register = await OpenDocumentControlAsync(db, projectId);
        // Records due within DueSoonDays of the report date, overdue ones included, become
        // actions: overdue rate High and the rest Medium. Undated records are left out because the
        // null comparison is false.
        foreach (var item in register.Where(item => item.DueDate?.DayNumber <= date.DayNumber + DueSoonDays))
            Action("Document control", Overdue(item.DueDate) ? "High" : "Medium", $"{item.Reference} {item.Title}", item.ResponsibleParty, item.DueDate, item.Status,
                $"{item.Register} {item.Reference}", Due(item.DueDate, date));
        // One section row per register, even when the register has no open records.
        foreach (var (name, label) in new[] { ("Document", "Open documents"), ("RFI", "Open RFIs"), ("Submittal", "Open submittals") })
        {
            var open = register.Where(item => item.Register == name).ToList();
            Section("Document control", label, open.Count, $"{open.Count(item => Overdue(item.DueDate))} overdue; {open.Count(item => item.DueDate is null)} without a due date");
        }
        Warn(register.Any(item => Overdue(item.DueDate)), "DOCUMENTS_OVERDUE",
            $"{register.Count(item => Overdue(item.DueDate))} document control record(s) are overdue as of {Date(date)}.");

        // Rows sort by area order, then severity order, then due date with undated rows last, then
        // item text.
        var ordered = actions.OrderBy(row => Array.IndexOf(Areas, row.Area)).ThenBy(row => Array.IndexOf(Severities, row.Severity))
            .ThenBy(row => row.DueDate ?? DateOnly.MaxValue).ThenBy(row => row.Item).ToList();
        // Added after sorting but before the summary is built, so WarningCount includes it; it
        // counts overdue rows from every area.
        Warn(ordered.Any(row => Overdue(row.DueDate)), "OVERDUE_ACTIONS", $"{ordered.Count(row => Overdue(row.DueDate))} action(s) are past their due date as of {Date(date)}.");
        // Counts by area name, so the string must match the names passed to Action.
        int Count(string area) => ordered.Count(row => row.Area == area);
        var report = new ProjectStatusPackReport
        {
            Header = new ProjectStatusPackHeader
            {
                ProjectName = project.Name,
                ProjectNumber = project.ProjectNumber,
                ClientName = project.ClientName,
                Location = project.Location,
                Status = project.Status,
                ReportDate = date,
                PlannedStart = project.PlannedStartDate,
                PlannedFinish = project.PlannedFinishDate,
                CurrentProgressPercent = progress
            },
            Summary = new ProjectStatusPackSummary
            {
                ScheduleActionCount = Count("Schedule"),
                ResourceActionCount = Count("Resource"),
                QualityActionCount = Count("Quality"),
                SafetyActionCount = Count("Safety"),
                RiskActionCount = Count("Risk"),
                DocumentControlActionCount = Count("Document control"),
                WarningCount = warnings.Count
            },
            SectionSummaries = sections,
            Warnings = warnings,
            ActionRows = ordered
        };
        // Markdown reads the report built above, which has no texts yet; the with copy is the one
        // returned.
        return report with
        {
            MarkdownReportText = Markdown(report),
            SummaryCsvText = Csv(SectionHeaders, sections.Select(SectionCells)),
            ActionRiskCsvText = Csv(ActionHeaders, ordered.Select(ActionCells))
        };
    }

    /// <summary>"Overdue by 2 day(s)", "Due today", "Due in 3 day(s)" or "No due date", against the report date.</summary>
    internal static string Due(DateOnly? due, DateOnly date) => due is not { } day ? "No due date"
        : day < date ? $"Overdue by {date.DayNumber - day.DayNumber} day(s)"
        : day == date ? "Due today" : $"Due in {day.DayNumber - date.DayNumber} day(s)";

    /// <summary>
    /// Records awaiting action, of one project or of every active project: documents until
    /// approved, rejected, closed or superseded; RFIs while draft, open, submitted or under review;
    /// submittals while draft, submitted, under review or to be resubmitted. A closed date closes any.
    /// Ordered by due date (undated last), register and reference.
    /// </summary>
    internal static async Task<List<OpenRegisterItem>> OpenDocumentControlAsync(FacadePmDbContext db, int? projectId)
    {
        // Archive and project filters run in the query, and DocumentControlRules.IsOpen is then
        // applied in memory to each status and closed date. A document's null responsible party
        // becomes empty.
        var items = (await db.ProjectDocuments.AsNoTracking()
            .Where(d => !d.IsArchived && !d.Project!.IsArchived && (projectId == null || d.ProjectId == projectId))
            .Select(d => new { d.Status, d.ClosedDate, Item = new OpenRegisterItem("Document", d.Project!.ProjectNumber, d.DocumentNumber, d.Title, d.Status.ToString(), d.ResponsibleParty ?? "", d.DueDate) })
            .ToListAsync()).Where(d => DocumentControlRules.IsOpen(d.Status, d.ClosedDate)).Select(d => d.Item).ToList();
        // RFIs use the same filters and open test, with the RFI number as reference.
        items.AddRange((await db.ProjectRfis.AsNoTracking()
            .Where(r => !r.IsArchived && !r.Project!.IsArchived && (projectId == null || r.ProjectId == projectId))
            .Select(r => new { r.Status, r.ClosedDate, Item = new OpenRegisterItem("RFI", r.Project!.ProjectNumber, r.RfiNumber, r.Title, r.Status.ToString(), r.ResponsibleParty, r.DueDate) })
            .ToListAsync()).Where(r => DocumentControlRules.IsOpen(r.Status, r.ClosedDate)).Select(r => r.Item));
        // Submittals are dated by their review due date.
        items.AddRange((await db.ProjectSubmittals.AsNoTracking()
            .Where(s => !s.IsArchived && !s.Project!.IsArchived && (projectId == null || s.ProjectId == projectId))
            .Select(s => new { s.Status, s.ClosedDate, Item = new OpenRegisterItem("Submittal", s.Project!.ProjectNumber, s.SubmittalNumber, s.Title, s.Status.ToString(), s.ResponsibleParty, s.ReviewDueDate) })
            .ToListAsync()).Where(s => DocumentControlRules.IsOpen(s.Status, s.ClosedDate)).Select(s => s.Item));
        // Undated records sort last through DateOnly.MaxValue; ties are broken by register,
        // project number and reference.
        return items.OrderBy(item => item.DueDate ?? DateOnly.MaxValue).ThenBy(item => item.Register).ThenBy(item => item.ProjectNumber).ThenBy(item => item.Reference).ToList();
    }

    /// <summary>
    /// The header arrays and cell functions must keep the same column order, because the CSV texts
    /// and the Markdown tables pair them.
    /// </summary>
    private static readonly string[] SectionHeaders = ["Section", "Metric", "Value", "Notes"];
    private static readonly string[] ActionHeaders = ["Area", "Severity", "Item", "Owner", "Due", "Status", "Source", "Notes"];
    private static string[] SectionCells(ProjectStatusPackSectionSummary row) => [row.Section, row.Metric, row.Value, row.Notes];
    /// <summary>
    /// The due date is formatted with Date here; the other cells are already text.
    /// </summary>
    private static string[] ActionCells(ProjectStatusPackActionRow row) => [row.Area, row.Severity, row.Item, row.Owner, Date(row.DueDate), row.Status, row.SourceReference, row.Notes];

    private static string Markdown(ProjectStatusPackReport report)
    {
        var (header, summary) = (report.Header, report.Summary);
        var text = new StringBuilder()
            .AppendLine($"# Project status pack: {header.ProjectNumber} - {header.ProjectName}").AppendLine()
            .AppendLine($"- Client: {header.ClientName}")
            .AppendLine($"- Location: {header.Location}")
            .AppendLine($"- Status: {header.Status}")
            .AppendLine($"- Report date: {Date(header.ReportDate)}")
            .AppendLine($"- Planned: {Date(header.PlannedStart)} to {Date(header.PlannedFinish)}")
            .AppendLine($"- Current progress: {Percent(header.CurrentProgressPercent)}")
            .AppendLine("- Read-only: generated from the registers; no record was changed.").AppendLine()
            .AppendLine("## Summary").AppendLine()
            .AppendLine($"- Schedule actions: {summary.ScheduleActionCount}")
            .AppendLine($"- Resource actions: {summary.ResourceActionCount}")
            .AppendLine($"- Quality actions: {summary.QualityActionCount}")
            .AppendLine($"- Safety actions: {summary.SafetyActionCount}")
            .AppendLine($"- Risk actions: {summary.RiskActionCount}")
            .AppendLine($"- Document control actions: {summary.DocumentControlActionCount}")
            .AppendLine($"- Warnings: {summary.WarningCount}").AppendLine()
            .AppendLine("## Section summaries").AppendLine();
        // Section rows appear in the order GenerateAsync added them, area by area.
        AppendTable(text, SectionHeaders, report.SectionSummaries.Select(SectionCells));
        text.AppendLine().AppendLine("## Warnings / notes").AppendLine();
        if (report.Warnings.Count == 0) text.AppendLine("- None");
        foreach (var warning in report.Warnings) text.AppendLine($"- **{warning.Code}**: {warning.Message}");
        text.AppendLine().AppendLine("## Actions / risks").AppendLine();
        // With no action rows, the heading gets a None line instead of an empty table.
        if (report.ActionRows.Count == 0) text.AppendLine("- None");
        else AppendTable(text, ActionHeaders, report.ActionRows.Select(ActionCells));
        return text.ToString();
    }
}
