/*
 * Each check runs in order as its own AnyAsync query, and the first failure throws, so the later
 * checks do not run. A null id skips its check. The project check runs whatever links are given,
 * so with every id null it is the only database query. Elevation and zone reach their project
 * through their parent navigations rather than a column of their own.
 */
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Quality;

/// <summary>
/// Checks shared by the quality registers: the entity's own validation, then that every optional
/// link (building, elevation, zone, activity, inspection, defect) belongs to the record's project.
/// Failures throw <see cref="InvalidOperationException"/> with a message the pages show as is.
/// </summary>
internal static class QualityRecordRules
{
    public static async Task ValidateAsync(FacadePmDbContext db, object record, int projectId, int? buildingId, int? elevationId, int? zoneId,
        int? activityId, int? inspectionId = null, int? defectId = null)
    {
        // Runs before any database query, so the record's own validation comes before the lookups.
        EntityValidator.Validate(record);
        // Checked separately first; otherwise a missing project would surface as a misleading
        // "does not belong" message from the first link check.
        if (!await db.Projects.AnyAsync(project => project.Id == projectId))
            throw new InvalidOperationException("The selected project was not found.");
        if (buildingId is not null && !await db.Buildings.AnyAsync(building => building.Id == buildingId && building.ProjectId == projectId))
            throw new InvalidOperationException("The selected building does not belong to the selected project.");
        // The elevation is matched through its building's ProjectId; the Building! forgiveness
        // only satisfies the compiler inside the query expression.
        if (elevationId is not null && !await db.Elevations.AnyAsync(elevation => elevation.Id == elevationId && elevation.Building!.ProjectId == projectId))
            throw new InvalidOperationException("The selected elevation does not belong to the selected project.");
        // A zone reaches the project two levels up, through its elevation's building.
        if (zoneId is not null && !await db.Zones.AnyAsync(zone => zone.Id == zoneId && zone.Elevation!.Building!.ProjectId == projectId))
            throw new InvalidOperationException("The selected zone does not belong to the selected project.");
        if (activityId is not null && !await db.FacadeActivities.AnyAsync(activity => activity.Id == activityId && activity.ProjectId == projectId))
            throw new InvalidOperationException("The selected activity does not belong to the selected project.");
        if (inspectionId is not null && !await db.QualityInspections.AnyAsync(inspection => inspection.Id == inspectionId && inspection.ProjectId == projectId))
            throw new InvalidOperationException("The selected inspection does not belong to the selected project.");
        if (defectId is not null && !await db.QualityDefects.AnyAsync(defect => defect.Id == defectId && defect.ProjectId == projectId))
            throw new InvalidOperationException("The selected defect does not belong to the selected project.");
    }

    /// <summary>Lower-cased trimmed search text, or null when blank.</summary>
    public static string? Term(string? searchText) =>
        string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim().ToLowerInvariant();
}
