using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Quality;

/// <summary>
/// The defect / NCR register, one context per call. A defect moves Open → InReview →
/// RectificationRequired → Closed or Cancelled; the status is not tied to the closed date. Rule violations
/// (the entity's date rules, links outside the project) throw <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class QualityDefectService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Defects matching the filter, newest defect date first, with project, location, activity and
    /// source inspection loaded. Search looks in number, type, description, location reference,
    /// raised by, responsible party and corrective action.
    /// </summary>
    public async Task<IEnumerable<QualityDefect>> ListAsync(QualityDefectFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.QualityDefects.AsNoTracking()
            .Include(defect => defect.Project)
            .Include(defect => defect.Building)
            .Include(defect => defect.Elevation)
            .Include(defect => defect.Zone)
            .Include(defect => defect.FacadeActivity)
            .Include(defect => defect.QualityInspection)
            .AsQueryable();
        if (!filter.IncludeArchived)
            query = query.Where(defect => !defect.IsArchived);
        if (filter.ProjectId is > 0)
            query = query.Where(defect => defect.ProjectId == filter.ProjectId);
        if (filter.BuildingId is > 0)
            query = query.Where(defect => defect.BuildingId == filter.BuildingId);
        if (filter.ElevationId is > 0)
            query = query.Where(defect => defect.ElevationId == filter.ElevationId);
        if (filter.ZoneId is > 0)
            query = query.Where(defect => defect.ZoneId == filter.ZoneId);
        if (filter.FacadeActivityId is > 0)
            query = query.Where(defect => defect.FacadeActivityId == filter.FacadeActivityId);
        if (filter.QualityInspectionId is > 0)
            query = query.Where(defect => defect.QualityInspectionId == filter.QualityInspectionId);
        if (filter.Status is not null)
            query = query.Where(defect => defect.Status == filter.Status);
        if (filter.Severity is not null)
            query = query.Where(defect => defect.Severity == filter.Severity);
        if (QualityRecordRules.Term(filter.SearchText) is { } term)
            query = query.Where(defect => defect.DefectNumber.ToLower().Contains(term)
                || defect.DefectType.ToLower().Contains(term)
                || defect.Description.ToLower().Contains(term)
                || defect.RaisedBy.ToLower().Contains(term)
                || defect.ResponsibleParty.ToLower().Contains(term)
                || (defect.LocationReference != null && defect.LocationReference.ToLower().Contains(term))
                || (defect.CorrectiveAction != null && defect.CorrectiveAction.ToLower().Contains(term)));
        return await query
            .OrderByDescending(defect => defect.DefectDate)
            .ThenBy(defect => defect.DefectNumber)
            .ToListAsync();
    }

    public async Task<QualityDefect?> GetByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.QualityDefects.AsNoTracking().FirstOrDefaultAsync(defect => defect.Id == id);
    }

    /// <summary>Validates and stores a new defect; its Id is set on the given object.</summary>
    public async Task CreateAsync(QualityDefect defect)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await ValidateAsync(db, defect);
        defect.CreatedAt = DateTime.UtcNow;
        defect.UpdatedAt = null;
        db.QualityDefects.Add(defect);
        await db.SaveChangesAsync();
    }

    /// <summary>Copies the edited fields onto the stored defect, keeping its creation time.</summary>
    public async Task UpdateAsync(QualityDefect defect)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.QualityDefects.FirstOrDefaultAsync(item => item.Id == defect.Id)
            ?? throw new InvalidOperationException("Quality defect was not found.");
        await ValidateAsync(db, defect);
        var createdAt = stored.CreatedAt;
        db.Entry(stored).CurrentValues.SetValues(defect);
        stored.CreatedAt = createdAt;
        stored.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>Hides the defect from the register unless archived rows are asked for.</summary>
    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.QualityDefects.FirstOrDefaultAsync(item => item.Id == id)
            ?? throw new InvalidOperationException("Quality defect was not found.");
        stored.IsArchived = true;
        stored.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The entity's rules and the project links.
    /// </summary>
    private static Task ValidateAsync(FacadePmDbContext db, QualityDefect defect)
    {
        return QualityRecordRules.ValidateAsync(db, defect, defect.ProjectId, defect.BuildingId, defect.ElevationId,
            defect.ZoneId, defect.FacadeActivityId, defect.QualityInspectionId);
    }
}

/// <summary>Register filter; ids of zero or less and null values apply no condition.</summary>
public sealed class QualityDefectFilter
{
    public int? ProjectId { get; set; }
    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    public int? FacadeActivityId { get; set; }
    public int? QualityInspectionId { get; set; }
    public string? SearchText { get; set; }
    public bool IncludeArchived { get; set; }
    public QualityDefectStatus? Status { get; set; }
    public QualityDefectSeverity? Severity { get; set; }
}
