/*
 * Finds resource conflicts for a project over a date range and carries them through a reviewed
 * workflow: preview, saved scenario, approval, apply and reversal. Every read of conflicts goes
 * through DetectAsync, which passes the schedule's total float per activity to
 * ResourceLevellingConflictDetector. The same detection runs again at apply time, and a row is
 * acted on only when its fingerprint is still among the fresh results. Status changes pass through
 * MoveAsync, which loads the scenario scoped to its project and checks the allowed source
 * statuses. Apply and reversal each open one transaction, write an audit header first so its Id
 * exists, then one audit row per scenario row, and commit after the scenario status is set.
 */
using System.Security.Cryptography;
using System.Text;
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>
/// Preview scope. Conflicts are found day by day and merged into runs of days, so PeriodType does
/// not change them or their fingerprints (a scenario is rebuilt from project and dates alone);
/// Severity and ConflictType only narrow the rows shown and counted.
/// </summary>
public sealed class ResourceLevellingFilter
{
    public int? ProjectId { get; set; }
    public DateOnly DateFrom { get; set; }
    public DateOnly DateTo { get; set; }
    public ResourceDemandPeriodType PeriodType { get; set; } = ResourceDemandPeriodType.Weekly;
    public ResourceLevellingConflictSeverity? Severity { get; set; }
    public ResourceLevellingConflictType? ConflictType { get; set; }
}

/// <summary>SelectedFingerprints is copied; the page passes its live tick set.</summary>
public sealed record ResourceLevellingScenarioRequest(int ProjectId, DateOnly DateFrom, DateOnly DateTo, string Name, string Actor, IReadOnlyCollection<string> SelectedFingerprints, string Comments);

/// <summary>
/// Shared by submit, approve, reject and supersede; Comments become ReviewComments on approve or
/// reject, are appended to Notes on supersede and are not used on submit.
/// </summary>
public sealed record ResourceLevellingReviewRequest(int ProjectId, int ScenarioId, string Actor, string Comments);

/// <summary>RowIds narrows the apply to those scenario rows; null applies every selected row.</summary>
public sealed record ResourceLevellingApplyRequest(int ProjectId, int ScenarioId, string Actor, bool Confirmed, IReadOnlyCollection<int>? RowIds, string Comments);

/// <summary>
/// Carries no row list: a reversal covers every row that the apply audit marks Applied.
/// </summary>
public sealed record ResourceLevellingReversalRequest(int ProjectId, int ScenarioId, string Actor, bool Confirmed, string Comments);

/// <summary>Messages are sentences shown as they are.</summary>
public sealed record ResourceLevellingScenarioSaveResult(bool Succeeded, IEnumerable<string> Messages, int? ScenarioId)
{
    /// <summary>
    /// ScenarioId is null in every failure built here; MoveAsync's own failures still return the
    /// scenario's Id.
    /// </summary>
    public static ResourceLevellingScenarioSaveResult Fail(string message) => new(false, [message], null);
}

/// <summary>
/// Applied is true whenever the apply reached its commit, even with RowsApplied at zero; Messages
/// then lists only the skipped rows.
/// </summary>
public sealed record ResourceLevellingApplyResult(bool Applied, int RowsApplied, int RowsSkipped, IEnumerable<string> Messages);

/// <summary>
/// Reversed is true once the reversal committed, including when some rows were skipped; Messages
/// lists just those skips.
/// </summary>
public sealed record ResourceLevellingReversalResult(bool Reversed, int RowsReversed, int RowsSkipped, IEnumerable<string> Messages);

/// <summary>
/// One detected conflict with its proposed action. SourceFingerprint names the conflict and hashes
/// the source values it was built from, so any change to them gives a new fingerprint. BeforeValues
/// is the target record as found; ProposedValues the record the apply writes or creates.
/// </summary>
public sealed record ResourceLevellingConflictRow
{
    /// <summary>
    /// Compared with ordinal string equality, both against the page's ticks and against the
    /// conflicts detected again at apply time.
    /// </summary>
    public string SourceFingerprint { get; init; } = string.Empty;
    public ResourceLevellingConflictType ConflictType { get; init; }
    public ResourceLevellingConflictSeverity Severity { get; init; }
    public int? ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public int? ResourceId { get; init; }
    public string ResourceLabel { get; init; } = string.Empty;
    public string UnitOfMeasure { get; init; } = string.Empty;
    public DateOnly PeriodStart { get; init; }
    public DateOnly PeriodEnd { get; init; }
    /// <summary>
    /// GetConflictsAsync adds Demand minus Capacity over overload and unfilled rows: a row with
    /// demand 12 and capacity 8 adds 4.
    /// </summary>
    public decimal Demand { get; init; }
    public decimal Capacity { get; init; }
    /// <summary>Capacity (or what is assigned) less demand; negative is a shortfall.</summary>
    public decimal Variance { get; init; }
    /// <summary>
    /// Rows left at this default count as unresolved in the summary, and a selected Blocking one
    /// stops approval and apply.
    /// </summary>
    public ResourceLevellingActionType ProposedActionType { get; init; } = ResourceLevellingActionType.LeaveUnresolved;
    public int? ProposedResourceId { get; init; }
    public string ProposedResourceLabel { get; init; } = string.Empty;
    /// <summary>
    /// These three Ids name the record the action targets; SaveScenarioAsync copies them unchanged
    /// onto the saved scenario row.
    /// </summary>
    public int? ActivityResourceRequirementId { get; init; }
    public int? ResourceAllocationId { get; init; }
    public int? ResourceOperationalBookingId { get; init; }
    public decimal? ProposedDemand { get; init; }
    public decimal? ProposedCapacity { get; init; }
    public int? ScheduleImpactDays { get; init; }
    public decimal? CostImpact { get; init; }
    public string BeforeValues { get; init; } = string.Empty;
    public string ProposedValues { get; init; } = string.Empty;
    public string Rationale { get; init; } = string.Empty;
    public string Warning { get; init; } = string.Empty;
}

/// <summary>
/// Preview of a project's conflicts and its scenarios (newest first, with rows). Unresolved counts
/// rows with no automatic resolution (LeaveUnresolved); OverloadUnits and UnfilledDemand add the
/// shortfalls of the overload and unfilled rows.
/// </summary>
public sealed record ResourceLevellingConflictSummary
{
    public int ConflictCount { get; init; }
    /// <summary>
    /// Counts Critical and Blocking rows together after the Severity filter, so filtering on
    /// Critical makes this equal ConflictCount.
    /// </summary>
    public int CriticalOrBlockingCount { get; init; }
    public int UnresolvedConflictCount { get; init; }
    public decimal OverloadUnits { get; init; }
    public decimal UnfilledDemand { get; init; }
    public List<ResourceLevellingScenario> Scenarios { get; init; } = [];
    public List<ResourceLevellingConflictRow> Conflicts { get; init; } = [];
}

/// <summary>
/// ConflictCount equals Conflicts.Count as GetActivityPanelAsync builds it.
/// </summary>
public sealed record ActivityResourceLevellingPanelModel
{
    public int ConflictCount { get; init; }
    public List<ResourceLevellingConflictRow> Conflicts { get; init; } = [];
}

/// <summary>
/// Resource levelling: conflict preview, scenarios (Draft, Submitted, then Approved or Rejected;
/// Superseded from any status before Applied), apply of the selected rows of an approved scenario
/// with an audit, and one reversal of an applied scenario with its own audit. Activity dates are
/// never moved: MoveWorkWithinFloat and DelayActivity rows are advisory.
/// </summary>
public sealed class ResourceLevellingService(IDbContextFactory<FacadePmDbContext> dbFactory, ProjectScheduleCalculationService scheduleCalculation)
{
    /// <summary>
    /// Stored as the actor whenever the request's actor is null or whitespace.
    /// </summary>
    private const string DefaultActor = "System/User";

    /// <summary>An empty summary for no project or a finish before the start; never throws for them.</summary>
    public async Task<ResourceLevellingConflictSummary> GetConflictsAsync(ResourceLevellingFilter filter)
    {
        // Both early cases return before a context is created, so they never query the database.
        if (filter.ProjectId is not { } projectId || filter.DateTo < filter.DateFrom) return new ResourceLevellingConflictSummary();
        await using var db = await dbFactory.CreateDbContextAsync();
        // Severity and type filters run after full detection, so fingerprints do not depend on
        // them; a null filter value lets every row through.
        var conflicts = (await DetectAsync(db, projectId, filter.DateFrom, filter.DateTo))
            .Where(row => (filter.Severity is null || row.Severity == filter.Severity) && (filter.ConflictType is null || row.ConflictType == filter.ConflictType)).ToList();
        return new ResourceLevellingConflictSummary
        {
            ConflictCount = conflicts.Count,
            CriticalOrBlockingCount = conflicts.Count(row => row.Severity is ResourceLevellingConflictSeverity.Critical or ResourceLevellingConflictSeverity.Blocking),
            UnresolvedConflictCount = conflicts.Count(row => row.ProposedActionType == ResourceLevellingActionType.LeaveUnresolved),
            OverloadUnits = conflicts.Where(row => row.ConflictType == ResourceLevellingConflictType.CapacityOverload).Sum(row => row.Demand - row.Capacity),
            UnfilledDemand = conflicts.Where(row => row.ConflictType == ResourceLevellingConflictType.UnfilledDemand).Sum(row => row.Demand - row.Capacity),
            Scenarios = await db.ResourceLevellingScenarios.AsNoTracking().Include(item => item.Rows).Where(item => item.ProjectId == projectId)
                .OrderByDescending(item => item.Id).ToListAsync(),
            Conflicts = conflicts
        };
    }

    /// <summary>
    /// The conflicts of one activity over the span of its planned dates, demands and allocations;
    /// null when the activity is not in the project.
    /// </summary>
    public async Task<ActivityResourceLevellingPanelModel?> GetActivityPanelAsync(int projectId, int activityId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Matching on both Ids makes an activity of another project look absent, so the method
        // returns null.
        var activity = await db.FacadeActivities.AsNoTracking().FirstOrDefaultAsync(item => item.Id == activityId && item.ProjectId == projectId);
        if (activity is null) return null;
        // Allocations and active requirements are merged so the window covers every planned span;
        // inactive requirements do not widen it.
        var starts = await db.ResourceAllocations.Where(item => item.FacadeActivityId == activityId).Select(item => item.PlannedStartDate)
            .Concat(db.ActivityResourceRequirements.Where(item => item.FacadeActivityId == activityId && item.IsActive).Select(item => item.PlannedStartDate)).ToListAsync();
        var finishes = await db.ResourceAllocations.Where(item => item.FacadeActivityId == activityId).Select(item => item.PlannedFinishDate)
            .Concat(db.ActivityResourceRequirements.Where(item => item.FacadeActivityId == activityId && item.IsActive).Select(item => item.PlannedFinishDate)).ToListAsync();
        // Example: starts of 3 and 10 May plus an activity start of 5 May give from = 3 May;
        // appending the activity's own dates keeps Min and Max defined when there are no
        // allocations or requirements.
        var from = starts.Append(activity.PlannedStartDate).Min();
        // Using from as a floor keeps the range from being reversed even when every finish lies
        // before the earliest start.
        var to = ResourcePlanningMath.Max(finishes.Append(activity.PlannedFinishDate).Max(), from);
        // Detection covers the whole project for the window and then keeps only this activity's
        // rows, so rows with no ActivityId are dropped.
        var conflicts = (await DetectAsync(db, projectId, from, to)).Where(row => row.ActivityId == activityId).ToList();
        return new ActivityResourceLevellingPanelModel { ConflictCount = conflicts.Count, Conflicts = conflicts };
    }

    /// <summary>
    /// Saves a Draft holding every current conflict of the project and dates, each marked selected
    /// when its fingerprint was ticked. Ticked fingerprints that no longer match (the data moved)
    /// are reported.
    /// </summary>
    public async Task<ResourceLevellingScenarioSaveResult> SaveScenarioAsync(ResourceLevellingScenarioRequest request)
    {
        if (request.ProjectId <= 0) return ResourceLevellingScenarioSaveResult.Fail("Select a project.");
        if (request.DateTo < request.DateFrom) return ResourceLevellingScenarioSaveResult.Fail("The finish date must be on or after the start date.");
        // Duplicate ticks collapse in the set, so the stale count below counts distinct
        // fingerprints.
        var selected = request.SelectedFingerprints.ToHashSet(StringComparer.Ordinal);
        await using var db = await dbFactory.CreateDbContextAsync();
        if (!await db.Projects.AnyAsync(item => item.Id == request.ProjectId)) return ResourceLevellingScenarioSaveResult.Fail("The selected project was not found.");
        // Every conflict in the range is stored whether ticked or not; ticks only set
        // IsUserSelected, and the preview's severity and type filters play no part.
        var conflicts = await DetectAsync(db, request.ProjectId, request.DateFrom, request.DateTo);
        // The scenario fingerprint sorts the row fingerprints ordinally, joins them with newlines
        // and hashes them with SHA-256, so the same set of conflicts gives the same uppercase hex
        // value in whatever order detection returned them; each row's Demand and Capacity become
        // BeforeDemand and BeforeCapacity.
        var scenario = new ResourceLevellingScenario
        {
            ProjectId = request.ProjectId,
            Name = (request.Name ?? string.Empty).Trim(),
            DateFrom = request.DateFrom,
            DateTo = request.DateTo,
            Status = ResourceLevellingScenarioStatus.Draft,
            CreatedBy = Actor(request.Actor),
            Notes = string.IsNullOrWhiteSpace(request.Comments) ? null : request.Comments.Trim(),
            SourceFingerprint = "SHA256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", conflicts.Select(row => row.SourceFingerprint).Order(StringComparer.Ordinal))))),
            Rows = conflicts.Select(row => new ResourceLevellingScenarioRow
            {
                ConflictType = row.ConflictType,
                Severity = row.Severity,
                ActivityId = row.ActivityId,
                ResourceId = row.ResourceId,
                ProposedResourceId = row.ProposedResourceId,
                ActivityResourceRequirementId = row.ActivityResourceRequirementId,
                ResourceAllocationId = row.ResourceAllocationId,
                ResourceOperationalBookingId = row.ResourceOperationalBookingId,
                UnitOfMeasure = row.UnitOfMeasure,
                BeforeDemand = row.Demand,
                BeforeCapacity = row.Capacity,
                ProposedDemand = row.ProposedDemand,
                ProposedCapacity = row.ProposedCapacity,
                ProposedActionType = row.ProposedActionType,
                ScheduleImpactDays = row.ScheduleImpactDays,
                CostImpact = row.CostImpact,
                BeforeValues = row.BeforeValues,
                ProposedValues = row.ProposedValues,
                Rationale = row.Rationale,
                Warning = row.Warning,
                IsUserSelected = selected.Contains(row.SourceFingerprint),
                SourceFingerprint = row.SourceFingerprint
            }).ToList()
        };
        // Validation runs on the built scenario before it is added, so a failure leaves nothing
        // tracked and nothing saved.
        var errors = ResourcePlanningMath.ValidationErrors(scenario);
        if (errors.Count > 0) return new ResourceLevellingScenarioSaveResult(false, errors, null);
        db.ResourceLevellingScenarios.Add(scenario);
        // The save assigns scenario.Id, which the result returns.
        await db.SaveChangesAsync();
        var chosen = scenario.Rows.Count(row => row.IsUserSelected);
        var messages = new List<string> { $"Draft scenario '{scenario.Name}' saved with {scenario.Rows.Count} row(s), {chosen} selected." };
        // Example: five distinct ticks of which three still match current fingerprints report 2
        // changed rows.
        if (selected.Count > chosen) messages.Add($"{selected.Count - chosen} ticked row(s) changed since the preview and were not selected.");
        return new ResourceLevellingScenarioSaveResult(true, messages, scenario.Id);
    }

    /// <summary>Draft to Submitted.</summary>
    public Task<ResourceLevellingScenarioSaveResult> SubmitAsync(ResourceLevellingReviewRequest request) =>
        MoveAsync(request, [ResourceLevellingScenarioStatus.Draft], ResourceLevellingScenarioStatus.Submitted, "submitted", (scenario, actor) =>
        {
            // Submit stamps only the submission fields; the request's comments are not stored.
            scenario.SubmittedAtUtc = DateTime.UtcNow;
            scenario.SubmittedBy = actor;
        });

    /// <summary>Submitted to Approved; refused while a selected Blocking row is left unresolved.</summary>
    public Task<ResourceLevellingScenarioSaveResult> ApproveAsync(ResourceLevellingReviewRequest request) =>
        MoveAsync(request, [ResourceLevellingScenarioStatus.Submitted], ResourceLevellingScenarioStatus.Approved, "approved", Review(request));

    /// <summary>Submitted to Rejected.</summary>
    public Task<ResourceLevellingScenarioSaveResult> RejectAsync(ResourceLevellingReviewRequest request) =>
        MoveAsync(request, [ResourceLevellingScenarioStatus.Submitted], ResourceLevellingScenarioStatus.Rejected, "rejected", Review(request));

    /// <summary>Any status before Applied (Draft, Submitted, Approved, Rejected) to Superseded.</summary>
    public Task<ResourceLevellingScenarioSaveResult> SupersedeAsync(ResourceLevellingReviewRequest request) =>
        MoveAsync(request, [ResourceLevellingScenarioStatus.Draft, ResourceLevellingScenarioStatus.Submitted, ResourceLevellingScenarioStatus.Approved, ResourceLevellingScenarioStatus.Rejected],
            ResourceLevellingScenarioStatus.Superseded, "superseded", (scenario, actor) => scenario.Notes = Append(scenario.Notes, $"Superseded by {actor}. {request.Comments}".Trim()));

    /// <summary>
    /// Applies the selected rows of an Approved scenario, once confirmed, in one transaction. A row
    /// is skipped when it is advisory or left unresolved, when its fingerprint is no longer among
    /// the current conflicts, or when its target record no longer matches BeforeValues. Writes the
    /// apply audit with one row per attempted row and marks the scenario Applied.
    /// </summary>
    public async Task<ResourceLevellingApplyResult> ApplyAsync(ResourceLevellingApplyRequest request)
    {
        // Confirmation is checked before a context is opened, so an unconfirmed call has no
        // effect.
        if (!request.Confirmed) return new(false, 0, 0, ["Confirm the apply before it runs."]);
        await using var db = await dbFactory.CreateDbContextAsync();
        var scenario = await FindAsync(db, request.ProjectId, request.ScenarioId);
        if (scenario is null) return new(false, 0, 0, ["Select a scenario of this project."]);
        if (scenario.Status != ResourceLevellingScenarioStatus.Approved)
            return new(false, 0, 0, [$"Scenario '{scenario.Name}' is {scenario.Status}; only an Approved scenario can be applied."]);
        // The Blocking check runs again here as well as at approval.
        if (BlockingMessage(scenario) is { } blocked) return new(false, 0, 0, [blocked]);
        // RowIds only narrows the selected rows: an Id of an unticked row or of another scenario
        // is ignored, and sorting by Id fixes the order of the writes and audit rows.
        var rows = scenario.Rows.Where(row => row.IsUserSelected && (request.RowIds is null || request.RowIds.Contains(row.Id))).OrderBy(row => row.Id).ToList();
        if (rows.Count == 0) return new(false, 0, 0, ["The scenario has no selected rows to apply."]);

        // Detection runs again over the scenario's saved dates, outside the transaction; a row
        // whose fingerprint is missing here is skipped without calling the action code.
        var current = (await DetectAsync(db, scenario.ProjectId, scenario.DateFrom, scenario.DateTo)).Select(row => row.SourceFingerprint).ToHashSet(StringComparer.Ordinal);
        var actor = Actor(request.Actor);
        // If anything throws before the commit, the transaction is disposed uncommitted, and the
        // audit, the row writes and the status change roll back together.
        await using var transaction = await db.Database.BeginTransactionAsync();
        var audit = new ResourceLevellingApplyAudit { ResourceLevellingScenarioId = scenario.Id, ProjectId = scenario.ProjectId, AppliedBy = actor, Notes = NullIfBlank(request.Comments) };
        db.ResourceLevellingApplyAudits.Add(audit);
        // Saved first so that audit.Id exists for each audit row below.
        await db.SaveChangesAsync();
        var pairs = new List<(ResourceLevellingScenarioRow Row, ResourceLevellingApplyAuditRow Audit)>();
        foreach (var row in rows)
        {
            var auditRow = new ResourceLevellingApplyAuditRow { ResourceLevellingApplyAuditId = audit.Id, ResourceLevellingScenarioRowId = row.Id, ActionType = row.ProposedActionType, BeforeValues = row.BeforeValues };
            // ResourceLevellingActions.ApplyAsync receives the audit row and returns the message
            // stored on it; row.IsApplied is then read from that audit row's Applied flag.
            auditRow.ResultMessage = current.Contains(row.SourceFingerprint)
                ? await ResourceLevellingActions.ApplyAsync(db, row, auditRow, scenario.Name)
                : "Skipped: the source data changed since the preview.";
            row.IsApplied = auditRow.Applied;
            db.ResourceLevellingApplyAuditRows.Add(auditRow);
            // Saving inside the loop gives each audit row its Id before the next row runs.
            await db.SaveChangesAsync();
            pairs.Add((row, auditRow));
        }

        // Scenario rows are linked to their audit rows only after the loop, once every audit row
        // has an Id; the final save writes these links.
        foreach (var (row, auditRow) in pairs) row.ResourceLevellingApplyAuditRowId = auditRow.Id;
        // Example: four rows with one stale fingerprint give RowsApplied 3, RowsSkipped 1 and one
        // message naming that row's Id and conflict type.
        var skipped = pairs.Where(pair => !pair.Audit.Applied).Select(pair => $"Row {pair.Row.Id} ({pair.Row.ConflictType}): {pair.Audit.ResultMessage}").ToList();
        audit.RowsApplied = pairs.Count - skipped.Count;
        audit.RowsSkipped = skipped.Count;
        // Only the stored summary is clipped to 2000 characters; the returned messages stay whole.
        audit.WarningSummary = Clip(string.Join(" ", skipped), 2000);
        // The scenario becomes Applied even when every row was skipped, so it can never be applied
        // twice and only reversal can follow.
        scenario.Status = ResourceLevellingScenarioStatus.Applied;
        // Copies the audit's time so the scenario and its audit agree.
        scenario.AppliedAtUtc = audit.AppliedAtUtc;
        scenario.AppliedBy = actor;
        scenario.ResourceLevellingApplyAuditId = audit.Id;
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return new(true, audit.RowsApplied, audit.RowsSkipped, skipped);
    }

    /// <summary>
    /// Undoes the applied rows of an Applied scenario once confirmed: restores the changed fields
    /// from the apply row's BeforeValues and removes the records the apply created. Writes the
    /// reversal audit and marks the scenario Reversed, so a scenario is reversed once.
    /// </summary>
    public async Task<ResourceLevellingReversalResult> ReverseAsync(ResourceLevellingReversalRequest request)
    {
        if (!request.Confirmed) return new(false, 0, 0, ["Confirm the reversal before it runs."]);
        await using var db = await dbFactory.CreateDbContextAsync();
        var scenario = await FindAsync(db, request.ProjectId, request.ScenarioId);
        if (scenario is null) return new(false, 0, 0, ["Select a scenario of this project."]);
        // Both the status and the apply audit Id are required: the Id selects the rows to undo,
        // and a Reversed scenario fails here, which limits reversal to once.
        if (scenario.Status != ResourceLevellingScenarioStatus.Applied || scenario.ResourceLevellingApplyAuditId is not { } applyAuditId)
            return new(false, 0, 0, [$"Scenario '{scenario.Name}' is {scenario.Status}; only an Applied scenario can be reversed."]);
        // Only rows the apply marked Applied are undone, in the same Id order the apply wrote
        // them; skipped apply rows get no reversal row.
        var applied = await db.ResourceLevellingApplyAuditRows.Where(item => item.ResourceLevellingApplyAuditId == applyAuditId && item.Applied).OrderBy(item => item.Id).ToListAsync();
        var actor = Actor(request.Actor);
        await using var transaction = await db.Database.BeginTransactionAsync();
        var audit = new ResourceLevellingReversalAudit
        {
            ResourceLevellingScenarioId = scenario.Id, ResourceLevellingApplyAuditId = applyAuditId, ProjectId = scenario.ProjectId,
            ReversedAtUtc = DateTime.UtcNow, ReversedBy = actor, Notes = NullIfBlank(request.Comments)
        };
        db.ResourceLevellingReversalAudits.Add(audit);
        await db.SaveChangesAsync();
        var skipped = new List<string>();
        foreach (var applyRow in applied)
        {
            // RestoreValues keeps the apply row's BeforeValues, so the reversal audit shows the
            // values the record was restored to.
            var reversal = new ResourceLevellingReversalAuditRow { ResourceLevellingReversalAuditId = audit.Id, ResourceLevellingApplyAuditRowId = applyRow.Id, ActionType = applyRow.ActionType, RestoreValues = applyRow.BeforeValues };
            // Returns the result message; reversal.Reversed is read after the save to decide
            // success and to set the scenario row's flag.
            reversal.ResultMessage = await ResourceLevellingActions.ReverseAsync(db, applyRow, reversal);
            db.ResourceLevellingReversalAuditRows.Add(reversal);
            await db.SaveChangesAsync();
            // The scenario row is looked up among the tracked Rows; if it is not found, the
            // reversal row is still written but no link is set.
            if (scenario.Rows.FirstOrDefault(row => row.Id == applyRow.ResourceLevellingScenarioRowId) is { } row)
            {
                row.IsReversed = reversal.Reversed;
                row.ResourceLevellingReversalAuditRowId = reversal.Id;
            }
            if (!reversal.Reversed) skipped.Add($"Row {applyRow.ResourceLevellingScenarioRowId}: {reversal.ResultMessage}");
        }

        // Example: five applied rows with one failure give RowsReversed 4 and RowsSkipped 1.
        audit.RowsReversed = applied.Count - skipped.Count;
        audit.RowsSkipped = skipped.Count;
        audit.WarningSummary = Clip(string.Join(" ", skipped), 2000);
        // The status moves to Reversed even when rows were skipped, and also when the apply had no
        // applied rows at all.
        scenario.Status = ResourceLevellingScenarioStatus.Reversed;
        scenario.ReversedAtUtc = audit.ReversedAtUtc;
        scenario.ReversedBy = actor;
        scenario.ResourceLevellingReversalAuditId = audit.Id;
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return new(true, audit.RowsReversed, audit.RowsSkipped, skipped);
    }

    private async Task<List<ResourceLevellingConflictRow>> DetectAsync(FacadePmDbContext db, int projectId, DateOnly from, DateOnly to)
    {
        // Maps activity Id to total float days; a later result for the same activity overwrites an
        // earlier one.
        var floats = new Dictionary<int, int?>();
        try
        {
            // The schedule is recalculated on every detection, so the float comes from the current
            // activity dates.
            foreach (var result in (await scheduleCalculation.CalculateAsync(projectId)).Calculation.Activities) floats[result.ActivityId] = result.TotalFloatDays;
        }
        catch (InvalidOperationException)
        {
            // A schedule that cannot be calculated yields no conflicts: the preview is empty, a
            // saved scenario has no rows, and at apply every row counts as changed and is skipped.
            // Other exception types propagate.
            return [];
        }
        // Loading and detection are separate steps; the float map goes to the loader together with
        // the project and window.
        return (await ResourceLevellingConflictDetector.LoadAsync(db, projectId, from, to, floats)).Detect();
    }

    private async Task<ResourceLevellingScenarioSaveResult> MoveAsync(ResourceLevellingReviewRequest request, ResourceLevellingScenarioStatus[] allowed, ResourceLevellingScenarioStatus target, string verb, Action<ResourceLevellingScenario, string> stamp)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var scenario = await FindAsync(db, request.ProjectId, request.ScenarioId);
        if (scenario is null) return ResourceLevellingScenarioSaveResult.Fail("Select a scenario of this project.");
        // Example: superseding an Applied scenario reports that only a Draft or Submitted or
        // Approved or Rejected scenario can be superseded.
        if (!allowed.Contains(scenario.Status))
            return new(false, [$"Scenario '{scenario.Name}' is {scenario.Status}; only a {string.Join(" or ", allowed)} scenario can be {verb}."], scenario.Id);
        // Only approval checks Blocking rows; rejection and supersede go ahead regardless of them.
        if (target == ResourceLevellingScenarioStatus.Approved && BlockingMessage(scenario) is { } blocked) return new(false, [blocked], scenario.Id);
        // The stamp runs after the status is set, and both are written by one SaveChangesAsync
        // call.
        scenario.Status = target;
        stamp(scenario, Actor(request.Actor));
        await db.SaveChangesAsync();
        return new(true, [$"Scenario '{scenario.Name}' {verb}."], scenario.Id);
    }

    /// <summary>
    /// Comments are taken from the request when the stamp is built; they are stored trimmed and
    /// clipped to 2000 characters, or null when blank.
    /// </summary>
    private static Action<ResourceLevellingScenario, string> Review(ResourceLevellingReviewRequest request) => (scenario, actor) =>
    {
        scenario.ReviewedAtUtc = DateTime.UtcNow;
        scenario.ReviewedBy = actor;
        scenario.ReviewComments = NullIfBlank(request.Comments);
    };

    /// <summary>A selected Blocking row whose action is LeaveUnresolved stops approval and apply.</summary>
    private static string? BlockingMessage(ResourceLevellingScenario scenario)
    {
        // Unselected Blocking rows, and Blocking rows with any other proposed action, do not
        // block.
        var blocking = scenario.Rows.Where(row => row.IsUserSelected && row.Severity == ResourceLevellingConflictSeverity.Blocking
            && row.ProposedActionType == ResourceLevellingActionType.LeaveUnresolved).Select(row => row.Id).ToList();
        // Example: blocking rows 12 and 15 give a message starting "Blocking row(s) 12, 15 have no
        // resolution".
        return blocking.Count == 0 ? null
            : $"Blocking row(s) {string.Join(", ", blocking)} have no resolution; resolve them outside levelling or untick them in a new scenario.";
    }

    /// <summary>
    /// Tracked, with Rows included, so changes that callers make to the scenario and its rows are
    /// written by their SaveChangesAsync; a scenario of another project returns null.
    /// </summary>
    private static Task<ResourceLevellingScenario?> FindAsync(FacadePmDbContext db, int projectId, int scenarioId) =>
        db.ResourceLevellingScenarios.Include(item => item.Rows).FirstOrDefaultAsync(item => item.Id == scenarioId && item.ProjectId == projectId);

    /// <summary>
    /// Example: a 200-character actor is trimmed, then stored as its first 150 characters.
    /// </summary>
    private static string Actor(string? actor) => string.IsNullOrWhiteSpace(actor) ? DefaultActor : Clip(actor.Trim(), 150);
    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : Clip(text.Trim(), 2000);
    /// <summary>
    /// Joins with one space and clips the whole result, keeping its start, so once notes reach 2000
    /// characters the new text is cut off.
    /// </summary>
    private static string Append(string? notes, string text) => Clip(string.IsNullOrWhiteSpace(notes) ? text : $"{notes} {text}", 2000);
    /// <summary>
    /// Keeps the first length characters; being internal, it can also be called from outside this
    /// service within the assembly.
    /// </summary>
    internal static string Clip(string text, int length) => text.Length <= length ? text : text[..length];
}
