using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Quality;

/// <summary>
/// The ITP / handover register, one context per call. An item's links (location, activity, source
/// inspection and defect) must belong to its project; a completed date may not fall before the
/// target date; NotRequired closes an item with no submission, evidence or completed date.
/// Rule violations throw <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class ItpHandoverService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Items matching the filter by project number, then item number, with project, location,
    /// activity, inspection and defect loaded. Search looks in number, title, required by,
    /// responsible party, evidence reference and description.
    /// </summary>
    public async Task<IEnumerable<ItpHandoverItem>> ListAsync(ItpHandoverFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.ItpHandoverItems.AsNoTracking()
            .Include(item => item.Project)
            .Include(item => item.Building)
            .Include(item => item.Elevation)
            .Include(item => item.Zone)
            .Include(item => item.FacadeActivity)
            .Include(item => item.QualityInspection)
            .Include(item => item.QualityDefect)
            .AsQueryable();
        if (!filter.IncludeArchived)
            query = query.Where(item => !item.IsArchived);
        if (filter.ProjectId is > 0)
            query = query.Where(item => item.ProjectId == filter.ProjectId);
        if (filter.BuildingId is > 0)
            query = query.Where(item => item.BuildingId == filter.BuildingId);
        if (filter.ElevationId is > 0)
            query = query.Where(item => item.ElevationId == filter.ElevationId);
        if (filter.ZoneId is > 0)
            query = query.Where(item => item.ZoneId == filter.ZoneId);
        if (filter.FacadeActivityId is > 0)
            query = query.Where(item => item.FacadeActivityId == filter.FacadeActivityId);
        if (filter.QualityInspectionId is > 0)
            query = query.Where(item => item.QualityInspectionId == filter.QualityInspectionId);
        if (filter.QualityDefectId is > 0)
            query = query.Where(item => item.QualityDefectId == filter.QualityDefectId);
        if (filter.ItemType is not null)
            query = query.Where(item => item.ItemType == filter.ItemType);
        if (filter.Status is not null)
            query = query.Where(item => item.Status == filter.Status);
        if (QualityRecordRules.Term(filter.SearchText) is { } term)
            query = query.Where(item => item.ItemNumber.ToLower().Contains(term)
                || item.Title.ToLower().Contains(term)
                || item.RequiredBy.ToLower().Contains(term)
                || item.ResponsibleParty.ToLower().Contains(term)
                || (item.EvidenceReference != null && item.EvidenceReference.ToLower().Contains(term))
                || (item.Description != null && item.Description.ToLower().Contains(term)));
        return await query
            .OrderBy(item => item.Project!.ProjectNumber)
            .ThenBy(item => item.ItemNumber)
            .ToListAsync();
    }

    public async Task<ItpHandoverItem?> GetByIdAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ItpHandoverItems.AsNoTracking().FirstOrDefaultAsync(item => item.Id == id);
    }

    /// <summary>Validates and stores a new item; its Id is set on the given object.</summary>
    public async Task CreateAsync(ItpHandoverItem item)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await ValidateAsync(db, item);
        item.CreatedAt = DateTime.UtcNow;
        item.UpdatedAt = null;
        db.ItpHandoverItems.Add(item);
        await db.SaveChangesAsync();
    }

    /// <summary>Copies the edited fields onto the stored item, keeping its creation time.</summary>
    public async Task UpdateAsync(ItpHandoverItem item)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.ItpHandoverItems.FirstOrDefaultAsync(row => row.Id == item.Id)
            ?? throw new InvalidOperationException("ITP / handover item was not found.");
        await ValidateAsync(db, item);
        var createdAt = stored.CreatedAt;
        db.Entry(stored).CurrentValues.SetValues(item);
        stored.CreatedAt = createdAt;
        stored.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>Hides the item from the register unless archived rows are asked for.</summary>
    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.ItpHandoverItems.FirstOrDefaultAsync(row => row.Id == id)
            ?? throw new InvalidOperationException("ITP / handover item was not found.");
        stored.IsArchived = true;
        stored.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    private static Task ValidateAsync(FacadePmDbContext db, ItpHandoverItem item) =>
        QualityRecordRules.ValidateAsync(db, item, item.ProjectId, item.BuildingId, item.ElevationId,
            item.ZoneId, item.FacadeActivityId, item.QualityInspectionId, item.QualityDefectId);
}

/// <summary>Register filter; ids of zero or less and null values apply no condition.</summary>
public sealed class ItpHandoverFilter
{
    public int? ProjectId { get; set; }
    public int? BuildingId { get; set; }
    public int? ElevationId { get; set; }
    public int? ZoneId { get; set; }
    public int? FacadeActivityId { get; set; }
    public int? QualityInspectionId { get; set; }
    public int? QualityDefectId { get; set; }
    public string? SearchText { get; set; }
    public bool IncludeArchived { get; set; }
    public ItpHandoverItemType? ItemType { get; set; }
    public ItpHandoverStatus? Status { get; set; }
}
