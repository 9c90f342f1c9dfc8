using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Resources;

/// <summary>Register filters; false and null leave a filter off.</summary>
public sealed class ResourceManagementFilter
{
    public string? SearchText { get; set; }
    public ResourceType? ResourceType { get; set; }
    public ResourceKind? ResourceKind { get; set; }
    public bool ActiveOnly { get; set; }
    public bool CapacityTrackedOnly { get; set; }
    public bool ComplianceWarningsOnly { get; set; }
    public bool ShowArchived { get; set; }
}

/// <summary>A register line with its compliance flags, worked out as of today.</summary>
public sealed record ResourceRegisterRow
{
    public int Id { get; init; }
    public string ResourceCode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public ResourceType ResourceType { get; init; }
    public ResourceKind ResourceKind { get; init; }
    public string UnitOfMeasure { get; init; } = string.Empty;
    public decimal? StandardCapacityPerDay { get; init; }
    public decimal DefaultAvailabilityPerDay { get; init; }
    public decimal CostRate { get; init; }
    public string CostRateUnit { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    public bool IsArchived { get; init; }
    public bool IsCapacityTracked { get; init; }
    public int ExpiredCompetencyCount { get; init; }
    public int ExpiringCompetencyCount { get; init; }
    public bool HasOutOfServiceEquipment { get; init; }
    public bool HasEquipmentDue { get; init; }
}

/// <summary>Outcome of a create or update; Errors are sentences to show as they are.</summary>
public sealed record ResourceSaveResult(bool Succeeded, int ResourceId, IEnumerable<string> Errors);

/// <summary>
/// The resource master: register search, create and edit with automatic codes, and archive.
/// </summary>
public sealed class ResourceManagementService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>Competencies expiring within this many days (from today) show as "Expiring".</summary>
    public const int ExpiringWithinDays = 30;

    /// <summary>
    /// Register rows ordered by code then name. The text matches code, name or external reference;
    /// "warnings only" keeps rows with an expired or expiring competency, or equipment out of
    /// service or due for service or inspection.
    /// </summary>
    public async Task<List<ResourceRegisterRow>> SearchAsync(ResourceManagementFilter filter)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var query = db.Resources.AsNoTracking().Include(resource => resource.Competencies).Include(resource => resource.EquipmentProfile).AsQueryable();
        if (!filter.ShowArchived) query = query.Where(resource => !resource.IsArchived);
        if (filter.ActiveOnly) query = query.Where(resource => resource.IsActive);
        if (filter.CapacityTrackedOnly) query = query.Where(resource => resource.IsCapacityTracked);
        if (filter.ResourceType is { } type) query = query.Where(resource => resource.ResourceType == type);
        if (filter.ResourceKind is { } kind) query = query.Where(resource => resource.ResourceKind == kind);
        if (ResourcePlanningMath.LikeTerm(filter.SearchText) is { } term)
            query = query.Where(resource => EF.Functions.Like(resource.ResourceCode, term) || EF.Functions.Like(resource.Name, term)
                || (resource.ExternalReference != null && EF.Functions.Like(resource.ExternalReference, term)));

        var today = DateOnly.FromDateTime(DateTime.Today);
        var rows = (await query.OrderBy(resource => resource.ResourceCode).ThenBy(resource => resource.Name).ToListAsync())
            .Select(resource => new ResourceRegisterRow
            {
                Id = resource.Id,
                ResourceCode = resource.ResourceCode,
                Name = resource.Name,
                ResourceType = resource.ResourceType,
                ResourceKind = resource.ResourceKind,
                UnitOfMeasure = resource.UnitOfMeasure,
                StandardCapacityPerDay = resource.StandardCapacityPerDay,
                DefaultAvailabilityPerDay = resource.DefaultAvailabilityPerDay,
                CostRate = resource.CostRate,
                CostRateUnit = resource.CostRateUnit,
                IsActive = resource.IsActive,
                IsArchived = resource.IsArchived,
                IsCapacityTracked = resource.IsCapacityTracked,
                ExpiredCompetencyCount = resource.Competencies.Count(item => item.IsExpired(today)),
                ExpiringCompetencyCount = resource.Competencies.Count(item => item.ExpiresWithin(today, ExpiringWithinDays)),
                HasOutOfServiceEquipment = resource.EquipmentProfile?.IsOutOfService == true,
                HasEquipmentDue = resource.EquipmentProfile is { } profile && (profile.ServiceDue(today) || profile.InspectionDue(today))
            });
        if (filter.ComplianceWarningsOnly)
            rows = rows.Where(row => row.ExpiredCompetencyCount > 0 || row.ExpiringCompetencyCount > 0 || row.HasOutOfServiceEquipment || row.HasEquipmentDue);
        return rows.ToList();
    }

    /// <summary>An untracked copy for the edit form, or null when the id does not exist.</summary>
    public async Task<Resource?> GetResourceAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.Resources.AsNoTracking().FirstOrDefaultAsync(resource => resource.Id == id);
    }

    /// <summary>
    /// Validates and adds the resource. A blank code becomes the next free one for its type, e.g.
    /// "LAB-0003" after "LAB-0002". The instance is not kept tracked, so a failed attempt can be
    /// corrected and sent again.
    /// </summary>
    public async Task<ResourceSaveResult> CreateResourceAsync(Resource resource)
    {
        var errors = ResourcePlanningMath.ValidationErrors(resource);
        if (errors.Count > 0) return new ResourceSaveResult(false, 0, errors);
        await using var db = await dbFactory.CreateDbContextAsync();
        resource.ResourceCode = await CodeOrNextAsync(db, resource);
        db.Resources.Add(resource);
        await db.SaveChangesAsync();
        return new ResourceSaveResult(true, resource.Id, []);
    }

    /// <summary>
    /// Saves the edited scalar values of an existing resource (a blank code gets a new automatic
    /// one). Archiving goes through ArchiveAsync, which also stamps the date.
    /// </summary>
    public async Task<ResourceSaveResult> UpdateResourceAsync(Resource resource)
    {
        var errors = ResourcePlanningMath.ValidationErrors(resource);
        if (errors.Count > 0) return new ResourceSaveResult(false, resource.Id, errors);
        await using var db = await dbFactory.CreateDbContextAsync();
        var existing = await db.Resources.FirstOrDefaultAsync(item => item.Id == resource.Id);
        if (existing is null) return new ResourceSaveResult(false, resource.Id, ["The resource no longer exists."]);
        resource.ResourceCode = await CodeOrNextAsync(db, resource);
        resource.IsArchived = existing.IsArchived;
        resource.ArchivedAt = existing.ArchivedAt;
        db.Entry(existing).CurrentValues.SetValues(resource);
        await db.SaveChangesAsync();
        return new ResourceSaveResult(true, resource.Id, []);
    }

    /// <summary>Marks the resource archived with the current UTC time; an unknown id does nothing.</summary>
    public async Task ArchiveAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var resource = await db.Resources.FirstOrDefaultAsync(item => item.Id == id);
        if (resource is null || resource.IsArchived) return;
        resource.IsArchived = true;
        resource.ArchivedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    private static async Task<string> CodeOrNextAsync(FacadePmDbContext db, Resource resource)
    {
        if (!string.IsNullOrWhiteSpace(resource.ResourceCode)) return resource.ResourceCode.Trim();
        var prefix = resource.ResourceType switch
        {
            ResourceType.Labour => "LAB-",
            ResourceType.Equipment => "EQP-",
            ResourceType.Material => "MAT-",
            _ => "SUB-"
        };
        var codes = await db.Resources.Where(item => item.ResourceCode.StartsWith(prefix)).Select(item => item.ResourceCode).ToListAsync();
        var next = codes.Select(code => int.TryParse(code[prefix.Length..], out var number) ? number : 0).DefaultIfEmpty(0).Max() + 1;
        return $"{prefix}{next:0000}";
    }
}
