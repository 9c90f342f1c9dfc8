/*
 * Every public method opens its own DbContext from the factory and disposes it, so no tracked
 * entities carry over between calls. The picker searches build a query with Picker, may narrow it
 * by kind, and let PickerAsync cap and label it; the assignment search instead filters in memory
 * before capping. The saves check fields, then ownership and compatibility through
 * ResourceCompatibilityPolicy, and return a failed result instead of throwing; they write only
 * when every check passes. The panel builds the allocation rows first, because each demand row is
 * derived from them.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>A picker option, labelled "CODE - Name".</summary>
public sealed record ResourcePickerRow(int Id, string Label);

/// <summary>Outcome of a demand or assignment save; Id is the new row's id on success.</summary>
public sealed record ActivityResourceSaveResult(bool Succeeded, IEnumerable<string> Errors, int? Id)
{
    /// <summary>
    /// The error strings are passed through unchanged and Id is left null.
    /// </summary>
    public static ActivityResourceSaveResult Fail(params string[] errors) => new(false, errors, null);
}

/// <summary>One allocation of an activity, linked to a demand or direct.</summary>
public sealed record ActivityResourceAssignmentRow
{
    public int Id { get; init; }
    /// <summary>
    /// Null for a direct allocation, including one left behind when ArchiveRequirementAsync unlinks
    /// its demand.
    /// </summary>
    public int? ActivityResourceRequirementId { get; init; }
    public int ResourceId { get; init; }
    public string ResourceLabel { get; init; } = string.Empty;
    /// <summary>
    /// GetPanelAsync puts the enum default here when the allocation's resource did not load.
    /// </summary>
    public ResourceType ResourceType { get; init; }
    public ResourceKind ResourceKind { get; init; }
    public ResourceAssignmentStatus AssignmentStatus { get; init; }
    public decimal PlannedQuantity { get; init; }
    public decimal ActualQuantity { get; init; }
    /// <summary>
    /// Taken as stored; AssignResourceAsync recomputes it with RecalculateRemainingQuantity before
    /// insert.
    /// </summary>
    public decimal RemainingQuantity { get; init; }
    public DateOnly PlannedStartDate { get; init; }
    public DateOnly PlannedFinishDate { get; init; }
}

/// <summary>
/// An active demand with its linked assignments. Assigned sums the linked planned quantities,
/// leaving out cancelled ones; Remaining and OverAssigned are the shortfall and the excess.
/// </summary>
public sealed record ActivityResourceRequirementRow
{
    public int Id { get; init; }
    public int ResourceId { get; init; }
    public string ResourceLabel { get; init; } = string.Empty;
    public ResourceType ResourceType { get; init; }
    public ResourceKind ResourceKind { get; init; }
    public string UnitOfMeasure { get; init; } = string.Empty;
    public decimal RequiredQuantity { get; init; }
    public decimal AssignedQuantity { get; init; }
    /// <summary>
    /// Both are clipped at zero, so at most one of them is positive: required 10 and assigned 6
    /// give remaining 4 and over 0; required 10 and assigned 12 give remaining 0 and over 2.
    /// </summary>
    public decimal RemainingQuantity { get; init; }
    public decimal OverAssignedQuantity { get; init; }
    public decimal UnitsPerDay { get; init; }
    public DateOnly PlannedStartDate { get; init; }
    public DateOnly PlannedFinishDate { get; init; }
    public bool IsPrimary { get; init; }
    /// <summary>
    /// Every linked allocation, cancelled ones included, even though cancelled ones do not count
    /// toward AssignedQuantity.
    /// </summary>
    public List<ActivityResourceAssignmentRow> Assignments { get; init; } = [];
}

/// <summary>
/// The schedule builder's resource tab for one activity: demands with their assignments, every
/// allocation of the activity, and the totals of the demands.
/// </summary>
public sealed record ActivityResourcePanelModel
{
    public int ActivityId { get; init; }
    public string ActivityCode { get; init; } = string.Empty;
    public string ActivityName { get; init; } = string.Empty;
    public decimal RequiredQuantity { get; init; }
    public decimal AssignedQuantity { get; init; }
    /// <summary>
    /// Sum of the clipped per-demand remainders, so one demand's excess does not offset another's
    /// shortfall. With demand A requiring 10 and assigned 12, and demand B requiring 10 and
    /// assigned 6, RequiredQuantity is 20 and AssignedQuantity 18, but RemainingQuantity is 4, not
    /// 2.
    /// </summary>
    public decimal RemainingQuantity { get; init; }
    public List<ActivityResourceRequirementRow> Requirements { get; init; } = [];
    /// <summary>
    /// Every allocation of the activity, linked or direct, in any status; direct ones appear only
    /// here.
    /// </summary>
    public List<ActivityResourceAssignmentRow> Assignments { get; init; } = [];
}

/// <summary>
/// Activity demands (requirements) and named or direct allocations: pickers, validated saves and
/// the activity panel.
/// </summary>
public sealed class ActivityResourceAssignmentService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// PickerAsync applies this in the database; SearchAssignmentResourcesAsync applies it after
    /// its in-memory filtering.
    /// </summary>
    private const int PickerLimit = 200;

    /// <summary>
    /// Active, non-archived resources of any project, matched on code or name and optionally on
    /// type and kind, ordered by code (at most 200).
    /// </summary>
    public async Task<List<ResourcePickerRow>> SearchResourcesAsync(string? search, ResourceType? type = null, ResourceKind? kind = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await PickerAsync(Picker(db, search, type, kind));
    }

    /// <summary>
    /// Like SearchResourcesAsync, limited to kinds that can express a demand for the type (see
    /// ResourceCompatibilityPolicy.RequirementKindsFor); a null kind means all eligible kinds.
    /// </summary>
    public async Task<List<ResourcePickerRow>> SearchRequirementResourcesAsync(string? search, ResourceType? type, ResourceKind? kind)
    {
        // With a null type the list holds every demand kind except Person, so Person resources are
        // not offered as demands.
        var kinds = ResourceCompatibilityPolicy.RequirementKindsFor(type).ToList();
        // A chosen kind outside the allowed list returns empty without opening a context.
        if (kind is { } chosen && !kinds.Contains(chosen)) return [];
        await using var db = await dbFactory.CreateDbContextAsync();
        return await PickerAsync(Picker(db, search, type, kind).Where(resource => kinds.Contains(resource.ResourceKind)));
    }

    /// <summary>
    /// Active resources that can fill the demand: same type and unit and a compatible kind.
    /// Empty when the demand does not exist.
    /// </summary>
    public async Task<List<ResourcePickerRow>> SearchAssignmentResourcesAsync(int requirementId, string? search)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Projects the demand's Resource, so demand holds the resource whose type, kind and unit
        // the demand stands for.
        var demand = await db.ActivityResourceRequirements.AsNoTracking().Where(item => item.Id == requirementId)
            .Select(item => item.Resource).FirstOrDefaultAsync();
        if (demand is null) return [];
        var kinds = ResourceCompatibilityPolicy.AssignmentKindsFor(demand.ResourceKind).ToList();
        // Type and kind are filtered in the database, but the full match list is loaded with no
        // Take. CanFill compares trimmed units ignoring case in memory, so the 200 cap can only be
        // applied afterwards.
        var candidates = await Picker(db, search, demand.ResourceType, null)
            .Where(resource => kinds.Contains(resource.ResourceKind)).ToListAsync();
        return candidates.Where(resource => ResourceCompatibilityPolicy.CanFill(demand, resource)).Take(PickerLimit)
            .Select(resource => new ResourcePickerRow(resource.Id, ResourcePlanningMath.Label(resource))).ToList();
    }

    /// <summary>
    /// Adds a demand after checking its fields, that the activity belongs to ProjectId and that the
    /// resource is active and of a demand kind for its type.
    /// </summary>
    public async Task<ActivityResourceSaveResult> CreateRequirementAsync(ActivityResourceRequirement requirement)
    {
        // Field errors are returned before any database work.
        var errors = ResourcePlanningMath.ValidationErrors(requirement);
        if (errors.Count > 0) return ActivityResourceSaveResult.Fail([.. errors]);
        await using var db = await dbFactory.CreateDbContextAsync();
        // The activity must be unarchived and belong to the project named on the requirement
        // itself.
        if (!await db.FacadeActivities.AnyAsync(activity => activity.Id == requirement.FacadeActivityId && activity.ProjectId == requirement.ProjectId && !activity.IsArchived))
            return ActivityResourceSaveResult.Fail("The activity was not found in the selected project.");
        var resource = await db.Resources.AsNoTracking().FirstOrDefaultAsync(item => item.Id == requirement.ResourceId);
        // A missing, inactive or archived resource all give the same message.
        if (resource is null || !resource.IsActive || resource.IsArchived)
            return ActivityResourceSaveResult.Fail("Select an active resource.");
        // Person appears in no RequirementKindsFor list, so a Person resource is always refused
        // here.
        if (!ResourceCompatibilityPolicy.RequirementKindsFor(resource.ResourceType).Contains(resource.ResourceKind))
            return ActivityResourceSaveResult.Fail($"A {resource.ResourceKind} resource cannot be used as a {resource.ResourceType} demand; assign it to a demand instead.");
        // Set regardless of the incoming value, so a new demand starts active.
        requirement.IsActive = true;
        db.ActivityResourceRequirements.Add(requirement);
        await db.SaveChangesAsync();
        // Id is read after SaveChangesAsync, which fills in the new key.
        return new ActivityResourceSaveResult(true, [], requirement.Id);
    }

    /// <summary>
    /// Adds an allocation. The activity and an active resource must exist; with a demand id the
    /// demand must be active, on the same activity and fillable by the resource. Remaining is
    /// recalculated; actual above planned is allowed.
    /// </summary>
    public async Task<ActivityResourceSaveResult> AssignResourceAsync(ResourceAllocation allocation)
    {
        var errors = ResourcePlanningMath.ValidationErrors(allocation);
        if (errors.Count > 0) return ActivityResourceSaveResult.Fail([.. errors]);
        await using var db = await dbFactory.CreateDbContextAsync();
        // The activity only has to exist and be unarchived; no project is passed in for this save.
        if (!await db.FacadeActivities.AnyAsync(activity => activity.Id == allocation.FacadeActivityId && !activity.IsArchived))
            return ActivityResourceSaveResult.Fail("The selected activity was not found.");
        var resource = await db.Resources.AsNoTracking().FirstOrDefaultAsync(item => item.Id == allocation.ResourceId);
        if (resource is null || !resource.IsActive || resource.IsArchived)
            return ActivityResourceSaveResult.Fail("Select an active resource.");
        // Without a demand id the allocation is direct and skips the demand checks.
        if (allocation.ActivityResourceRequirementId is { } requirementId)
        {
            // Resource is included because CanFill compares against the demand's resource.
            var requirement = await db.ActivityResourceRequirements.AsNoTracking().Include(item => item.Resource)
                .FirstOrDefaultAsync(item => item.Id == requirementId);
            if (requirement is null || !requirement.IsActive)
                return ActivityResourceSaveResult.Fail("The selected resource demand is no longer active.");
            if (requirement.FacadeActivityId != allocation.FacadeActivityId)
                return ActivityResourceSaveResult.Fail("The resource demand belongs to another activity.");
            // When the demand's resource is missing, the unit in the message interpolates as
            // empty.
            if (requirement.Resource is null || !ResourceCompatibilityPolicy.CanFill(requirement.Resource, resource))
                return ActivityResourceSaveResult.Fail($"{ResourcePlanningMath.Label(resource)} does not match the demand's type, kind and unit ({requirement.Resource?.UnitOfMeasure}).");
        }

        // Remaining is recomputed from the allocation's own quantities, not taken from the caller.
        allocation.RecalculateRemainingQuantity();
        db.ResourceAllocations.Add(allocation);
        await db.SaveChangesAsync();
        return new ActivityResourceSaveResult(true, [], allocation.Id);
    }

    /// <summary>
    /// Deactivates a demand; its allocations stay on the activity as direct (unlinked) allocations.
    /// </summary>
    public async Task ArchiveRequirementAsync(int requirementId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Loaded tracked so the flag change is saved; an unknown id returns without writing.
        var requirement = await db.ActivityResourceRequirements.FirstOrDefaultAsync(item => item.Id == requirementId);
        if (requirement is null) return;
        requirement.IsActive = false;
        // Linked allocations are unlinked in the same SaveChangesAsync as the deactivation, so
        // they become direct allocations rather than pointing at an inactive demand.
        foreach (var allocation in await db.ResourceAllocations.Where(item => item.ActivityResourceRequirementId == requirementId).ToListAsync())
            allocation.ActivityResourceRequirementId = null;
        await db.SaveChangesAsync();
    }

    /// <summary>The activity's panel, or null when the activity is not in the project.</summary>
    public async Task<ActivityResourcePanelModel?> GetPanelAsync(int projectId, int activityId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Returns null unless the activity belongs to projectId; archived activities are still
        // shown.
        var activity = await db.FacadeActivities.AsNoTracking().FirstOrDefaultAsync(item => item.Id == activityId && item.ProjectId == projectId);
        if (activity is null) return null;
        // Ordering happens after ToListAsync because the null-conditional Resource?.ResourceCode
        // cannot appear in a query expression tree. Rows are ordered by planned start, then
        // resource code.
        var allocations = (await db.ResourceAllocations.AsNoTracking().Include(item => item.Resource)
                .Where(item => item.FacadeActivityId == activityId).ToListAsync())
            .OrderBy(item => item.PlannedStartDate).ThenBy(item => item.Resource?.ResourceCode)
            .Select(item => new ActivityResourceAssignmentRow
            {
                Id = item.Id,
                ActivityResourceRequirementId = item.ActivityResourceRequirementId,
                ResourceId = item.ResourceId,
                ResourceLabel = ResourcePlanningMath.Label(item.Resource),
                ResourceType = item.Resource?.ResourceType ?? default,
                ResourceKind = item.Resource?.ResourceKind ?? default,
                AssignmentStatus = item.AssignmentStatus,
                PlannedQuantity = item.PlannedQuantity,
                ActualQuantity = item.ActualQuantity,
                RemainingQuantity = item.RemainingQuantity,
                PlannedStartDate = item.PlannedStartDate,
                PlannedFinishDate = item.PlannedFinishDate
            }).ToList();
        // Only active demands are included; primary demands come first, then by start date, with
        // Id as the final tie-break.
        var requirements = (await db.ActivityResourceRequirements.AsNoTracking().Include(item => item.Resource)
                .Where(item => item.FacadeActivityId == activityId && item.IsActive).ToListAsync())
            .OrderByDescending(item => item.IsPrimary).ThenBy(item => item.PlannedStartDate).ThenBy(item => item.Id)
            .Select(item =>
            {
                // Reuses the allocation rows already built, so the demand rows need no further
                // query.
                var linked = allocations.Where(row => row.ActivityResourceRequirementId == item.Id).ToList();
                // Cancelled allocations are excluded from the assigned total but stay in
                // Assignments.
                var assigned = linked.Where(row => row.AssignmentStatus != ResourceAssignmentStatus.Cancelled).Sum(row => row.PlannedQuantity);
                return new ActivityResourceRequirementRow
                {
                    Id = item.Id,
                    ResourceId = item.ResourceId,
                    ResourceLabel = ResourcePlanningMath.Label(item.Resource),
                    ResourceType = item.Resource?.ResourceType ?? default,
                    ResourceKind = item.Resource?.ResourceKind ?? default,
                    UnitOfMeasure = item.Resource?.UnitOfMeasure ?? string.Empty,
                    RequiredQuantity = item.RequiredQuantity,
                    AssignedQuantity = assigned,
                    RemainingQuantity = Math.Max(0m, item.RequiredQuantity - assigned),
                    OverAssignedQuantity = Math.Max(0m, assigned - item.RequiredQuantity),
                    UnitsPerDay = item.UnitsPerDay,
                    PlannedStartDate = item.PlannedStartDate,
                    PlannedFinishDate = item.PlannedFinishDate,
                    IsPrimary = item.IsPrimary,
                    Assignments = linked
                };
            }).ToList();
        // The totals cover active demands only; direct allocations do not count toward them.
        return new ActivityResourcePanelModel
        {
            ActivityId = activity.Id,
            ActivityCode = activity.ActivityCode,
            ActivityName = activity.Name,
            RequiredQuantity = requirements.Sum(row => row.RequiredQuantity),
            AssignedQuantity = requirements.Sum(row => row.AssignedQuantity),
            RemainingQuantity = requirements.Sum(row => row.RemainingQuantity),
            Requirements = requirements,
            Assignments = allocations
        };
    }

    /// <summary>
    /// Returns an unexecuted query so callers can add kind filters before the cap is applied. Only
    /// active, unarchived resources are included; type and kind are optional, and when LikeTerm
    /// gives null for the search no text filter is added.
    /// </summary>
    private static IQueryable<Resource> Picker(FacadePmDbContext db, string? search, ResourceType? type, ResourceKind? kind)
    {
        var query = db.Resources.AsNoTracking().Where(resource => resource.IsActive && !resource.IsArchived);
        if (type is { } chosenType) query = query.Where(resource => resource.ResourceType == chosenType);
        if (kind is { } chosenKind) query = query.Where(resource => resource.ResourceKind == chosenKind);
        if (ResourcePlanningMath.LikeTerm(search) is { } term)
            query = query.Where(resource => EF.Functions.Like(resource.ResourceCode, term) || EF.Functions.Like(resource.Name, term));
        return query.OrderBy(resource => resource.ResourceCode).ThenBy(resource => resource.Name);
    }

    /// <summary>
    /// Take runs in the database, and labels are built afterwards in memory because Label is a C#
    /// method.
    /// </summary>
    private static async Task<List<ResourcePickerRow>> PickerAsync(IQueryable<Resource> query)
        => (await query.Take(PickerLimit).ToListAsync())
            .Select(resource => new ResourcePickerRow(resource.Id, ResourcePlanningMath.Label(resource))).ToList();
}
