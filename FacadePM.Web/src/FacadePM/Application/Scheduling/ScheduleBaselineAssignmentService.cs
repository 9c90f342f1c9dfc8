/*
 * Manages which captured baseline fills each of a project's baseline slots, and records every slot
 * change. A slot's current assignment is its newest row by AssignedAt (then Id), as CurrentAsync
 * and GetAssignmentsAsync read it. AssignAsync and UnassignAsync first check the actor's roles,
 * then change the slot and add a history row naming the previous and new baselines, both in one
 * SaveChangesAsync. GetComparisonSelectionAsync turns the slot's baseline into snapshots keyed by
 * activity id, or into an explanatory message when there is nothing to show.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>Who changes a slot; Roles are the signed-in user's role names.</summary>
public sealed record ScheduleBaselineAssignmentActor(int? UserId, string? UserName, IReadOnlyList<string> Roles);

public sealed record ScheduleBaselineAssignmentRequest(int ProjectId, ScheduleBaselineAssignmentType Type, int ScheduleBaselineId, string? Reason, ScheduleBaselineAssignmentActor Actor);

public sealed record ScheduleBaselineUnassignmentRequest(int ProjectId, ScheduleBaselineAssignmentType Type, string? Reason, ScheduleBaselineAssignmentActor Actor);

/// <summary>One slot of a project; the baseline fields are null when the slot is empty.</summary>
public sealed record ScheduleBaselineAssignmentRow(ScheduleBaselineAssignmentType AssignmentType, string SlotLabel, int? ScheduleBaselineId,
    string? BaselineName, string? Reason, DateTime? CapturedAt, string Status);

public sealed record ScheduleBaselinePickerRow(int Id, string BaselineName, DateTime CapturedAt);

public sealed record ScheduleBaselineAssignmentHistoryRow(DateTime ChangedAt, string? ChangedBy, string SlotLabel, ScheduleBaselineAssignmentChangeType ChangeType,
    string? PreviousBaselineName, string? NewBaselineName, string? Reason);

/// <summary>
/// The baseline a comparison uses: the snapshots by activity id of the slot's baseline, or a
/// Message saying why there are none.
/// </summary>
public sealed record ScheduleBaselineComparisonSelection(string? Message, IReadOnlyDictionary<int, ScheduleBaselineActivitySnapshot> SnapshotsByActivityId, int? ScheduleBaselineId);

/// <summary>
/// A project's baseline slots: Project (the project-wide baseline, which earned value reads) and
/// the ranked Primary, Secondary and Tertiary comparison slots. Each change writes a history row.
/// Changes need an actor in the Administrator or ProjectManager role (the "ProjectControls" roles).
/// </summary>
public sealed class ScheduleBaselineAssignmentService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Stored as the reason when the request gives none or only whitespace.
    /// </summary>
    public const string NoReason = "No reason given";

    /// <summary>
    /// Role names are compared without regard to case in CheckActor.
    /// </summary>
    private static readonly string[] ChangeRoles = [nameof(ApplicationRole.Administrator), nameof(ApplicationRole.ProjectManager)];

    /// <summary>Slots in display order.</summary>
    public static IReadOnlyList<ScheduleBaselineAssignmentType> AssignmentTypes { get; } = Enum.GetValues<ScheduleBaselineAssignmentType>();

    /// <summary>
    /// Project gives "Project Baseline"; the others use the enum name, so Primary gives "Primary
    /// Baseline".
    /// </summary>
    public static string SlotLabel(ScheduleBaselineAssignmentType type) => type switch
    {
        ScheduleBaselineAssignmentType.Project => "Project Baseline",
        _ => type + " Baseline"
    };

    /// <summary>One row per slot, empty slots included.</summary>
    public async Task<IReadOnlyList<ScheduleBaselineAssignmentRow>> GetAssignmentsAsync(int projectId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // A slot can hold several rows; the one with the latest AssignedAt is shown, matching
        // CurrentAsync except for ties on AssignedAt.
        var assignments = (await db.ProjectScheduleBaselineAssignments.AsNoTracking().Include(item => item.ScheduleBaseline)
            .Where(item => item.ProjectId == projectId).ToListAsync(ct))
            .GroupBy(item => item.AssignmentType).ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.AssignedAt).First());
        // Every enum value gets a row. A slot whose baseline is archived still reports its
        // baseline but shows that state instead of who assigned it.
        return AssignmentTypes.Select(type => assignments.GetValueOrDefault(type) is { } assignment
            ? new ScheduleBaselineAssignmentRow(type, SlotLabel(type), assignment.ScheduleBaselineId, assignment.ScheduleBaseline?.BaselineNumber, assignment.Reason,
                assignment.ScheduleBaseline?.CapturedAt, assignment.ScheduleBaseline?.IsArchived == true ? "Assigned (baseline archived)" : $"Assigned {assignment.AssignedAt.ToLocalTime():g} by {assignment.AssignedBy ?? "unknown"}")
            : new ScheduleBaselineAssignmentRow(type, SlotLabel(type), null, null, null, null, "Unassigned")).ToList();
    }

    /// <summary>The project's active baselines, newest first, matching the search text.</summary>
    public async Task<IReadOnlyList<ScheduleBaselinePickerRow>> SearchBaselinesAsync(int projectId, string? search, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Archived baselines are left out, so they cannot be picked for a slot.
        var query = db.ScheduleBaselines.AsNoTracking().Where(baseline => baseline.ProjectId == projectId && !baseline.IsArchived);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var text = search.Trim().ToLower();
            query = query.Where(baseline => baseline.BaselineNumber.ToLower().Contains(text) || (baseline.Description != null && baseline.Description.ToLower().Contains(text)));
        }

        return await query.OrderByDescending(baseline => baseline.CapturedAt)
            .Select(baseline => new ScheduleBaselinePickerRow(baseline.Id, baseline.BaselineNumber, baseline.CapturedAt)).ToListAsync(ct);
    }

    /// <summary>Slot changes, newest first; a null slot means all slots.</summary>
    public async Task<IReadOnlyList<ScheduleBaselineAssignmentHistoryRow>> GetHistoryAsync(int projectId, ScheduleBaselineAssignmentType? slot, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var query = db.ScheduleBaselineAssignmentHistories.AsNoTracking().Where(history => history.ProjectId == projectId);
        if (slot is { } type) query = query.Where(history => history.AssignmentType == type);
        // Id breaks ties between changes with the same timestamp, keeping the newest row first.
        var rows = await query.OrderByDescending(history => history.ChangedAt).ThenByDescending(history => history.Id).ToListAsync(ct);
        return rows.Select(history => new ScheduleBaselineAssignmentHistoryRow(history.ChangedAt, history.ChangedBy, SlotLabel(history.AssignmentType),
            history.ChangeType, history.PreviousBaselineName, history.NewBaselineName, history.Reason)).ToList();
    }

    /// <summary>Assigns or reassigns a slot. Throws for another project's, an archived or an unknown baseline.</summary>
    public async Task AssignAsync(ScheduleBaselineAssignmentRequest request, CancellationToken ct = default)
    {
        // The role check runs before the database is opened, so an unauthorised request fails
        // without any query.
        CheckActor(request.Actor);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var baseline = await db.ScheduleBaselines.AsNoTracking().FirstOrDefaultAsync(item => item.Id == request.ScheduleBaselineId, ct)
            ?? throw new InvalidOperationException("Schedule baseline was not found.");
        if (baseline.ProjectId != request.ProjectId) throw new InvalidOperationException("The baseline belongs to another project.");
        if (baseline.IsArchived) throw new InvalidOperationException($"Baseline {baseline.BaselineNumber} is archived and cannot be assigned.");
        var current = await CurrentAsync(db, request.ProjectId, request.Type, ct);
        // Reassigning the same baseline to its slot throws, so no empty history row is written.
        if (current?.ScheduleBaselineId == baseline.Id) throw new InvalidOperationException($"{baseline.BaselineNumber} is already the {SlotLabel(request.Type)}.");

        var reason = Normalise(request.Reason);
        var now = DateTime.UtcNow;
        // The previous baseline's id and name are read before the row is overwritten, because the
        // history row needs them.
        var previousName = current?.ScheduleBaseline?.BaselineNumber;
        var previousId = current?.ScheduleBaselineId;
        // An empty slot gets a new row; an occupied slot has its newest row updated in place.
        if (current is null)
        {
            current = new ProjectScheduleBaselineAssignment { ProjectId = request.ProjectId, AssignmentType = request.Type, CreatedAt = now };
            db.ProjectScheduleBaselineAssignments.Add(current);
        }
        else
        {
            current.UpdatedAt = now;
        }

        (current.ScheduleBaselineId, current.AssignedAt, current.AssignedByUserId, current.AssignedBy, current.Reason) =
            (baseline.Id, now, request.Actor.UserId, request.Actor.UserName, reason);
        // Assigned when the slot was empty, Reassigned when it held another baseline.
        db.ScheduleBaselineAssignmentHistories.Add(History(request.ProjectId, request.Type, previousId, previousName, baseline.Id, baseline.BaselineNumber,
            previousId is null ? ScheduleBaselineAssignmentChangeType.Assigned : ScheduleBaselineAssignmentChangeType.Reassigned, reason, request.Actor, now));
        // The slot change and its history row are written in one save.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Empties a slot. Throws when the slot is already empty.</summary>
    public async Task UnassignAsync(ScheduleBaselineUnassignmentRequest request, CancellationToken ct = default)
    {
        CheckActor(request.Actor);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // The current row supplies the previous baseline for the history entry.
        var current = await CurrentAsync(db, request.ProjectId, request.Type, ct)
            ?? throw new InvalidOperationException($"The {SlotLabel(request.Type)} is not assigned.");
        var now = DateTime.UtcNow;
        // Removes every row of the slot, older ones too, so no earlier assignment becomes current
        // again.
        db.ProjectScheduleBaselineAssignments.RemoveRange(db.ProjectScheduleBaselineAssignments.Where(item => item.ProjectId == request.ProjectId && item.AssignmentType == request.Type));
        db.ScheduleBaselineAssignmentHistories.Add(History(request.ProjectId, request.Type, current.ScheduleBaselineId, current.ScheduleBaseline?.BaselineNumber, null, null,
            ScheduleBaselineAssignmentChangeType.Unassigned, Normalise(request.Reason), request.Actor, now));
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The snapshots of the baseline in a slot (for the schedule builder's baseline bars and
    /// comparison columns). A null slot, an empty slot or an archived baseline gives no snapshots
    /// and a Message.
    /// </summary>
    public async Task<ScheduleBaselineComparisonSelection> GetComparisonSelectionAsync(int projectId, ScheduleBaselineAssignmentType? type, CancellationToken ct = default)
    {
        // Shared empty map for every case that shows no baseline bars.
        var none = new Dictionary<int, ScheduleBaselineActivitySnapshot>();
        if (type is not { } slot) return new("No baseline display is selected.", none, null);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var current = await CurrentAsync(db, projectId, slot, ct);
        // Covers an empty slot and an assignment whose baseline row was not loaded.
        if (current?.ScheduleBaseline is not { } baseline) return new($"{SlotLabel(slot)} is unassigned. No baseline bars are shown.", none, null);
        if (baseline.IsArchived) return new($"{SlotLabel(slot)} {baseline.BaselineNumber} is archived. No baseline bars are shown.", none, null);
        // If an activity has more than one snapshot in the baseline, only the first one loaded is
        // kept.
        var snapshots = (await db.ScheduleBaselineActivitySnapshots.AsNoTracking().Where(snapshot => snapshot.ScheduleBaselineId == baseline.Id).ToListAsync(ct))
            .GroupBy(snapshot => snapshot.ActivityId).ToDictionary(group => group.Key, group => group.First());
        return new($"{SlotLabel(slot)}: {baseline.BaselineNumber}, captured {baseline.CapturedAt.ToLocalTime():g} ({snapshots.Count} activit{(snapshots.Count == 1 ? "y" : "ies")}).", snapshots, baseline.Id);
    }

    /// <summary>
    /// Tracked, not AsNoTracking, so AssignAsync can change the returned row and save it. Newest
    /// AssignedAt wins, then the highest Id.
    /// </summary>
    private static Task<ProjectScheduleBaselineAssignment?> CurrentAsync(FacadePmDbContext db, int projectId, ScheduleBaselineAssignmentType type, CancellationToken ct) =>
        db.ProjectScheduleBaselineAssignments.Include(item => item.ScheduleBaseline).Where(item => item.ProjectId == projectId && item.AssignmentType == type)
            .OrderByDescending(item => item.AssignedAt).ThenByDescending(item => item.Id).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Throws unless at least one role matches Administrator or ProjectManager, ignoring case; an
    /// empty role list always throws.
    /// </summary>
    private static void CheckActor(ScheduleBaselineAssignmentActor actor)
    {
        if (!actor.Roles.Any(role => ChangeRoles.Contains(role, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Only administrators and project managers can change baseline assignments.");
    }

    private static string Normalise(string? reason) => string.IsNullOrWhiteSpace(reason) ? NoReason : reason.Trim();

    /// <summary>
    /// Builds the audit row with the previous and new baseline ids and names; for Unassigned the
    /// new side is null.
    /// </summary>
    private static ScheduleBaselineAssignmentHistory History(int projectId, ScheduleBaselineAssignmentType type, int? previousId, string? previousName, int? newId, string? newName,
        ScheduleBaselineAssignmentChangeType change, string reason, ScheduleBaselineAssignmentActor actor, DateTime now) => new()
    {
        ProjectId = projectId, AssignmentType = type, PreviousScheduleBaselineId = previousId, PreviousBaselineName = previousName,
        NewScheduleBaselineId = newId, NewBaselineName = newName, ChangeType = change, ChangedAt = now,
        ChangedByUserId = actor.UserId, ChangedBy = actor.UserName, Reason = reason
    };
}
