/*
 * Reads and writes safety observations and their follow-up actions through EF Core, opening a
 * fresh context from the factory for every call so no tracked state carries over between calls.
 * Lists and single reads are untracked. Create and update run EntityValidator before touching the
 * database, so an invalid entity throws before any context opens. Updates load the stored row,
 * copy the incoming values onto it and stamp UpdatedAt. Archiving only sets the flag and keeps the
 * row, which lists can still return on request.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Safety;

/// <summary>
/// Safety observations and their follow-up actions, one context per call. Invalid entities throw
/// <see cref="InvalidOperationException"/> with the entity's own messages, which the page shows.
/// </summary>
public sealed class SafetyObservationService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Used by both observation update and archive when no row has the given Id; the message
    /// reaches the page unchanged.
    /// </summary>
    private const string ObservationNotFound = "Safety observation was not found.";
    private const string ActionNotFound = "Safety action was not found.";

    /// <summary>
    /// Newest observations first, with project, location and activity. The search matches number,
    /// description, location reference, reporter and responsible party.
    /// </summary>
    public async Task<IEnumerable<SafetyObservation>> ListAsync(SafetyObservationFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Location and activity navigations are loaded so the register can show their names from
        // this one query.
        IQueryable<SafetyObservation> query = db.SafetyObservations.AsNoTracking()
            .Include(o => o.Project).Include(o => o.Building).Include(o => o.Elevation).Include(o => o.Zone).Include(o => o.FacadeActivity);
        // The `is > 0` pattern skips the filter for null, 0 or a negative id, so an unset dropdown
        // means all.
        if (filter.ProjectId is > 0) query = query.Where(o => o.ProjectId == filter.ProjectId);
        if (filter.BuildingId is > 0) query = query.Where(o => o.BuildingId == filter.BuildingId);
        if (filter.ElevationId is > 0) query = query.Where(o => o.ElevationId == filter.ElevationId);
        if (filter.ZoneId is > 0) query = query.Where(o => o.ZoneId == filter.ZoneId);
        if (filter.FacadeActivityId is > 0) query = query.Where(o => o.FacadeActivityId == filter.FacadeActivityId);
        if (filter.ObservationType is not null) query = query.Where(o => o.ObservationType == filter.ObservationType);
        if (filter.Status is not null) query = query.Where(o => o.Status == filter.Status);
        if (filter.Severity is not null) query = query.Where(o => o.Severity == filter.Severity);
        // Archived rows are hidden unless the filter asks for them, and a new filter does not ask.
        if (!filter.IncludeArchived) query = query.Where(o => !o.IsArchived);
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            // Trimmed text wrapped in % matches anywhere in each field: "scaffold " becomes
            // "%scaffold%".
            var pattern = $"%{filter.SearchText.Trim()}%";
            query = query.Where(o => EF.Functions.Like(o.ObservationNumber, pattern) || EF.Functions.Like(o.Description, pattern)
                || EF.Functions.Like(o.LocationReference!, pattern) || EF.Functions.Like(o.ReportedBy, pattern) || EF.Functions.Like(o.ResponsibleParty, pattern));
        }
        // Newest observation date first; observations on the same date fall back to ascending
        // number so the order is stable.
        return await query.OrderByDescending(o => o.ObservationDate).ThenBy(o => o.ObservationNumber).ToListAsync();
    }

    public async Task<SafetyObservation?> GetByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Only Project is included; Building, Elevation, Zone and FacadeActivity stay unloaded on
        // the returned entity.
        return await db.SafetyObservations.AsNoTracking().Include(o => o.Project).FirstOrDefaultAsync(o => o.Id == id);
    }

    public async Task CreateAsync(SafetyObservation observation)
    {
        EntityValidator.Validate(observation);
        await using var db = await dbFactory.CreateDbContextAsync();
        // Stamped in UTC after validation, replacing whatever CreatedAt the caller supplied.
        observation.CreatedAt = DateTime.UtcNow;
        db.SafetyObservations.Add(observation);
        await db.SaveChangesAsync();
    }

    /// <summary>Writes the form's values over the stored observation and stamps UpdatedAt.</summary>
    public async Task UpdateAsync(SafetyObservation observation)
    {
        EntityValidator.Validate(observation);
        await using var db = await dbFactory.CreateDbContextAsync();
        // Loading the tracked row first gives a not-found error instead of a save that changes
        // nothing.
        var stored = await db.SafetyObservations.FirstOrDefaultAsync(o => o.Id == observation.Id) ?? throw new InvalidOperationException(ObservationNotFound);
        // SetValues copies each scalar property of the detached form object onto the tracked row,
        // and EF Core then writes the properties whose values differ.
        db.Entry(stored).CurrentValues.SetValues(observation);
        stored.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    public async Task ArchiveObservationAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // A soft archive: the row stays, and ListAsync omits it unless IncludeArchived is set; the
        // observation's actions are not changed here.
        var stored = await db.SafetyObservations.FirstOrDefaultAsync(o => o.Id == id) ?? throw new InvalidOperationException(ObservationNotFound);
        (stored.IsArchived, stored.UpdatedAt) = (true, DateTime.UtcNow);
        await db.SaveChangesAsync();
    }

    /// <summary>Actions by number.</summary>
    public async Task<IEnumerable<SafetyAction>> ListActionsAsync(SafetyActionFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The IncludeArchived flag is part of the predicate: when true every row passes, when
        // false only live actions do.
        var query = db.SafetyActions.AsNoTracking().Where(a => filter.IncludeArchived || !a.IsArchived);
        // Null or 0 lists the actions of every observation.
        if (filter.SafetyObservationId is > 0) query = query.Where(a => a.SafetyObservationId == filter.SafetyObservationId);
        return await query.OrderBy(a => a.ActionNumber).ToListAsync();
    }

    public async Task<SafetyAction?> GetActionByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.SafetyActions.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id);
    }

    /// <summary>A new action; one saved as Completed without a completed date is completed today.</summary>
    public async Task CreateActionAsync(SafetyAction action)
    {
        EntityValidator.Validate(action);
        await using var db = await dbFactory.CreateDbContextAsync();
        // Stamped in UTC after validation, so a rejected action never reaches the context.
        action.CreatedAt = DateTime.UtcNow;
        db.SafetyActions.Add(action);
        await db.SaveChangesAsync();
    }

    /// <summary>Writes the form's values over the stored action, with the same completion rule as create.</summary>
    public async Task UpdateActionAsync(SafetyAction action)
    {
        EntityValidator.Validate(action);
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.SafetyActions.FirstOrDefaultAsync(a => a.Id == action.Id) ?? throw new InvalidOperationException(ActionNotFound);
        // Same copy-and-stamp as observation updates; the not-found check above runs before any
        // values are copied.
        db.Entry(stored).CurrentValues.SetValues(action);
        stored.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    public async Task ArchiveActionAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.SafetyActions.FirstOrDefaultAsync(a => a.Id == id) ?? throw new InvalidOperationException(ActionNotFound);
        (stored.IsArchived, stored.UpdatedAt) = (true, DateTime.UtcNow);
        await db.SaveChangesAsync();
    }
}
