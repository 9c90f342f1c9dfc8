using System.ComponentModel.DataAnnotations;
using System.Globalization;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Activities;

/// <summary>
/// Creates, updates, moves and archives facade activities, one context per call. Rule violations
/// throw <see cref="InvalidOperationException"/> with a message the pages show as is.
/// </summary>
public sealed class FacadeActivityService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    public const string DuplicateCodeMessage = "Activity ID must be unique within the selected project.";
    private const int CodeStep = 10;

    /// <summary>
    /// The next automatic activity ID of a project: "F" and four digits, the next multiple of 10
    /// above every "F" + digits code of the project, archived ones included (none gives F0010).
    /// Returns "Auto" when no project is chosen.
    /// </summary>
    public async Task<string> PreviewNextActivityIdAsync(int projectId)
    {
        if (projectId <= 0)
            return "Auto";
        await using var db = await dbFactory.CreateDbContextAsync();
        return FormatCode(await NextNumberAsync(db, projectId));
    }

    /// <summary>
    /// Saves one activity. A null or blank code takes the next automatic ID; an explicit code is
    /// kept. Returns the saved entity with its Id and ActivityCode.
    /// </summary>
    public async Task<FacadeActivity> CreateAsync(FacadeActivityRequest request)
        => (await CreateManyAsync([request]))[0];

    /// <summary>
    /// Saves every request in one SaveChanges, so all rows are stored or none. Automatic codes are
    /// given in row order in steps of 10, as the quick-add preview shows them.
    /// </summary>
    public async Task<IReadOnlyList<FacadeActivity>> CreateManyAsync(IReadOnlyList<FacadeActivityRequest> requests)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var nextNumbers = new Dictionary<int, int>();
        var created = new List<FacadeActivity>();
        foreach (var request in requests)
        {
            var activity = new FacadeActivity();
            Copy(request, activity);
            if (string.IsNullOrWhiteSpace(request.ActivityCode) && request.ProjectId > 0)
            {
                if (!nextNumbers.TryGetValue(request.ProjectId, out var next))
                    next = await NextNumberAsync(db, request.ProjectId);
                activity.ActivityCode = FormatCode(next);
                nextNumbers[request.ProjectId] = next + CodeStep;
            }
            activity.RecalculatePercentComplete();
            await ValidateAsync(db, activity);
            if (created.Any(other => other.ProjectId == activity.ProjectId && other.ActivityCode == activity.ActivityCode))
                throw new InvalidOperationException(DuplicateCodeMessage);
            created.Add(activity);
        }

        db.FacadeActivities.AddRange(created);
        await db.SaveChangesAsync();
        return created;
    }

    /// <summary>
    /// Loads the activity by Id and copies every field of the request onto it, keeping the code
    /// sent (a blank code keeps the stored one) and the percent complete sent.
    /// </summary>
    public async Task UpdateAsync(FacadeActivityRequest request)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var activity = await db.FacadeActivities.FirstOrDefaultAsync(item => item.Id == request.Id)
            ?? throw new InvalidOperationException("Activity was not found.");
        var code = activity.ActivityCode;
        Copy(request, activity);
        activity.PercentComplete = request.PercentComplete;
        if (string.IsNullOrWhiteSpace(activity.ActivityCode))
            activity.ActivityCode = code;
        await ValidateAsync(db, activity);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Moves the given live activities of the project under a WBS node, or to Unassigned when the
    /// target is null. Ids of other projects are ignored. Returns the moved activities in the order
    /// of the ids.
    /// </summary>
    public async Task<IReadOnlyList<FacadeActivity>> MoveActivitiesToWbsAsync(int projectId, IReadOnlyCollection<int> ids, int? targetWbsNodeId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        if (targetWbsNodeId is not null && !await db.ProjectWbsNodes.AnyAsync(node => node.Id == targetWbsNodeId && node.ProjectId == projectId && !node.IsArchived))
            throw new InvalidOperationException("The WBS node must be a live node of the same project.");
        var activities = await db.FacadeActivities
            .Where(activity => activity.ProjectId == projectId && !activity.IsArchived && ids.Contains(activity.Id))
            .ToListAsync();
        foreach (var activity in activities)
            activity.WbsNodeId = targetWbsNodeId;
        await db.SaveChangesAsync();
        var order = ids.ToList();
        return activities.OrderBy(activity => order.IndexOf(activity.Id)).ToList();
    }

    /// <summary>
    /// Archives the given activities (IsArchived and ArchivedAt in UTC); archived ones keep their
    /// first archive time.
    /// </summary>
    public async Task ArchiveManyAsync(IReadOnlyCollection<int> ids)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        foreach (var activity in await db.FacadeActivities.Where(activity => ids.Contains(activity.Id) && !activity.IsArchived).ToListAsync())
        {
            activity.IsArchived = true;
            activity.ArchivedAt = now;
        }
        await db.SaveChangesAsync();
    }

    private static string FormatCode(int number) => "F" + number.ToString("0000", CultureInfo.InvariantCulture);

    private static async Task<int> NextNumberAsync(FacadePmDbContext db, int projectId)
    {
        var codes = await db.FacadeActivities.AsNoTracking()
            .Where(activity => activity.ProjectId == projectId && activity.ActivityCode.StartsWith("F"))
            .Select(activity => activity.ActivityCode)
            .ToListAsync();
        var highest = codes
            .Select(code => int.TryParse(code.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0)
            .DefaultIfEmpty(0)
            .Max();
        return highest / CodeStep * CodeStep + CodeStep;
    }

    private static void Copy(FacadeActivityRequest request, FacadeActivity activity)
    {
        activity.ProjectId = request.ProjectId;
        activity.ZoneId = request.ZoneId;
        activity.BudgetItemId = request.BudgetItemId;
        activity.WbsNodeId = request.WbsNodeId;
        activity.ActivityCode = request.ActivityCode?.Trim() ?? string.Empty;
        activity.Name = request.Name?.Trim() ?? string.Empty;
        activity.ActivityType = request.ActivityType;
        activity.Status = request.Status;
        activity.PlannedStartDate = request.PlannedStartDate;
        activity.PlannedFinishDate = request.PlannedFinishDate;
        activity.ActualStartDate = request.ActualStartDate;
        activity.ActualFinishDate = request.ActualFinishDate;
        activity.PlannedDurationDays = request.PlannedDurationDays;
        activity.DurationBasis = request.DurationBasis;
        activity.DurationSource = request.DurationSource;
        activity.IsDurationManuallyOverridden = request.IsDurationManuallyOverridden;
        activity.ConstraintType = request.ConstraintType;
        activity.ConstraintDate = request.ConstraintDate;
        activity.PlannedQuantity = request.PlannedQuantity;
        activity.ActualQuantity = request.ActualQuantity;
        activity.UnitOfMeasure = request.UnitOfMeasure?.Trim() ?? string.Empty;
        activity.ResponsibleParty = request.ResponsibleParty?.Trim() ?? string.Empty;
        activity.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
    }

    /// <summary>
    /// The entity's own rules, then the project, zone, WBS node and code checks against the
    /// database.
    /// </summary>
    private static async Task ValidateAsync(FacadePmDbContext db, FacadeActivity activity)
    {
        var results = new List<ValidationResult>();
        if (!Validator.TryValidateObject(activity, new ValidationContext(activity), results, validateAllProperties: true))
            throw new InvalidOperationException(string.Join(" ", results.Select(result => result.ErrorMessage)));
        if (!await db.Projects.AnyAsync(project => project.Id == activity.ProjectId && !project.IsArchived))
            throw new InvalidOperationException("Select an active project.");
        if (activity.ZoneId is not null && !await db.Zones.AnyAsync(zone => zone.Id == activity.ZoneId && zone.Elevation!.Building!.ProjectId == activity.ProjectId))
            throw new InvalidOperationException("The selected zone does not belong to the selected project.");
        if (activity.WbsNodeId is not null && !await db.ProjectWbsNodes.AnyAsync(node => node.Id == activity.WbsNodeId && node.ProjectId == activity.ProjectId && !node.IsArchived))
            throw new InvalidOperationException("The selected WBS node does not belong to the selected project.");
        if (await db.FacadeActivities.AnyAsync(other => other.Id != activity.Id && other.ProjectId == activity.ProjectId && other.ActivityCode == activity.ActivityCode))
            throw new InvalidOperationException(DuplicateCodeMessage);
    }
}

/// <summary>
/// The fields of one activity to create or update. A null or blank ActivityCode asks for the next
/// automatic ID on create.
/// </summary>
public sealed record FacadeActivityRequest
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public int? ZoneId { get; set; }
    public int? BudgetItemId { get; set; }
    public int? WbsNodeId { get; set; }
    public string? ActivityCode { get; set; }
    public string Name { get; set; } = string.Empty;
    public ActivityType ActivityType { get; set; }
    public ActivityStatus Status { get; set; }
    public DateOnly PlannedStartDate { get; set; }
    public DateOnly PlannedFinishDate { get; set; }
    public DateOnly? ActualStartDate { get; set; }
    public DateOnly? ActualFinishDate { get; set; }
    public int? PlannedDurationDays { get; set; }
    public ScheduleDurationBasis DurationBasis { get; set; }
    public ScheduleDurationSource DurationSource { get; set; }
    public bool IsDurationManuallyOverridden { get; set; }
    public ScheduleConstraintType ConstraintType { get; set; }
    public DateOnly? ConstraintDate { get; set; }
    public decimal PlannedQuantity { get; set; }
    public decimal ActualQuantity { get; set; }
    public decimal PercentComplete { get; set; }
    public string UnitOfMeasure { get; set; } = string.Empty;
    public string ResponsibleParty { get; set; } = string.Empty;
    public string? Notes { get; set; }
}
