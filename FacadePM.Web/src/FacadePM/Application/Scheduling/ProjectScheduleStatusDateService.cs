using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

/// <summary>Stores a project's schedule status (data) date, the only date scheduling writes.</summary>
public sealed class ProjectScheduleStatusDateService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>Sets Project.ScheduleDataDate and returns the stored value.</summary>
    public async Task<DateOnly> UpdateAsync(int projectId, DateOnly dataDate, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var project = await db.Projects.FirstOrDefaultAsync(item => item.Id == projectId, ct)
            ?? throw new InvalidOperationException("Project was not found.");
        project.ScheduleDataDate = dataDate;
        await db.SaveChangesAsync(ct);
        return project.ScheduleDataDate.Value;
    }
}
