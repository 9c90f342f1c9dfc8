/*
 * Quality inspections are listed, read, created, updated and archived here, each method opening
 * and disposing its own context from the factory. Reads use untracked queries, so returned objects
 * are detached copies. Create and Update run the shared QualityRecordRules check on the incoming
 * object, inside the same context, before anything is written. Update loads the stored row first,
 * so an unknown id fails before validation runs. The filter class carries the list criteria, and
 * each set field adds one Where clause.
 */
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Quality;

/// <summary>
/// The quality inspection register, one context per call. Status and Result are independent and
/// never checked against each other. Rule violations throw <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class QualityInspectionService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Inspections matching the filter, newest inspection date first, with project and location
    /// loaded. Search looks in number, type, inspector, location reference and description.
    /// </summary>
    public async Task<IEnumerable<QualityInspection>> ListAsync(QualityInspectionFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.QualityInspections.AsNoTracking()
            .Include(inspection => inspection.Project)
            .Include(inspection => inspection.Building)
            .Include(inspection => inspection.Elevation)
            .Include(inspection => inspection.Zone)
            .Include(inspection => inspection.FacadeActivity)
            .AsQueryable();
        // Archived rows are dropped unless asked for; a new filter leaves IncludeArchived false,
        // so the default list hides them.
        if (!filter.IncludeArchived)
            query = query.Where(inspection => !inspection.IsArchived);
        if (filter.ProjectId is > 0)
            query = query.Where(inspection => inspection.ProjectId == filter.ProjectId);
        if (filter.BuildingId is > 0)
            query = query.Where(inspection => inspection.BuildingId == filter.BuildingId);
        if (filter.ElevationId is > 0)
            query = query.Where(inspection => inspection.ElevationId == filter.ElevationId);
        if (filter.ZoneId is > 0)
            query = query.Where(inspection => inspection.ZoneId == filter.ZoneId);
        if (filter.FacadeActivityId is > 0)
            query = query.Where(inspection => inspection.FacadeActivityId == filter.FacadeActivityId);
        if (filter.Status is not null)
            query = query.Where(inspection => inspection.Status == filter.Status);
        if (filter.Result is not null)
            query = query.Where(inspection => inspection.Result == filter.Result);
        // Each column is lower-cased inside the query before Contains, and the nullable columns
        // are null-checked first so a missing location reference or description simply does not
        // match.
        if (QualityRecordRules.Term(filter.SearchText) is { } term)
            query = query.Where(inspection => inspection.InspectionNumber.ToLower().Contains(term)
                || inspection.InspectionType.ToLower().Contains(term)
                || inspection.InspectorName.ToLower().Contains(term)
                || (inspection.LocationReference != null && inspection.LocationReference.ToLower().Contains(term))
                || (inspection.Description != null && inspection.Description.ToLower().Contains(term)));
        // Ties on inspection date are broken by number ascending, so inspections on the same day
        // keep a fixed order.
        return await query
            .OrderByDescending(inspection => inspection.InspectionDate)
            .ThenBy(inspection => inspection.InspectionNumber)
            .ToListAsync();
    }

    public async Task<QualityInspection?> GetByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Unlike ListAsync, no navigation properties are loaded here; null is returned when the id
        // does not exist.
        return await db.QualityInspections.AsNoTracking().FirstOrDefaultAsync(inspection => inspection.Id == id);
    }

    /// <summary>Validates and stores a new inspection; its Id is set on the given object.</summary>
    public async Task CreateAsync(QualityInspection inspection)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Validation comes before the timestamps and Add, so a rule failure throws with nothing
        // added or saved.
        await ValidateAsync(db, inspection);
        inspection.CreatedAt = DateTime.UtcNow;
        // Any UpdatedAt the caller set is cleared, so a new record never looks edited.
        inspection.UpdatedAt = null;
        db.QualityInspections.Add(inspection);
        await db.SaveChangesAsync();
    }

    /// <summary>Copies the edited fields onto the stored inspection, keeping its creation time.</summary>
    public async Task UpdateAsync(QualityInspection inspection)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The row is loaded with tracking so the values copied onto it below are detected and
        // saved.
        var stored = await db.QualityInspections.FirstOrDefaultAsync(item => item.Id == inspection.Id)
            ?? throw new InvalidOperationException("Quality inspection was not found.");
        // The incoming object is validated, not the stored row, since its values are the ones
        // about to be written.
        await ValidateAsync(db, inspection);
        var createdAt = stored.CreatedAt;
        // SetValues copies every scalar property, CreatedAt included, so the stored creation time
        // is saved beforehand and written back afterwards.
        db.Entry(stored).CurrentValues.SetValues(inspection);
        stored.CreatedAt = createdAt;
        stored.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>Hides the inspection from the register unless archived rows are asked for.</summary>
    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.QualityInspections.FirstOrDefaultAsync(item => item.Id == id)
            ?? throw new InvalidOperationException("Quality inspection was not found.");
        // The row is only flagged, not deleted, so it stays in the database and returns when
        // IncludeArchived is set.
        stored.IsArchived = true;
        stored.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Only the project, location and activity ids are passed; unlike defects and ITP items, an
    /// inspection carries no inspection or defect link to check.
    /// </summary>
    private static Task ValidateAsync(FacadePmDbContext db, QualityInspection inspection) =>
        QualityRecordRules.ValidateAsync(db, inspection, inspection.ProjectId, inspection.BuildingId, inspection.ElevationId,
            inspection.ZoneId, inspection.FacadeActivityId);
}

/// <summary>Register filter; ids of zero or less and null values apply no condition.</summary>
public sealed class QualityInspectionFilter
{
    public int? ProjectId { get; set; }
    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    public int? FacadeActivityId { get; set; }
    public string? SearchText { get; set; }
    public bool IncludeArchived { get; set; }
    public QualityInspectionStatus? Status { get; set; }
    public QualityInspectionResult? Result { get; set; }
}
