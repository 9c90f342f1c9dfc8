/*
 * Maintains project working calendars and decides which calendar a project schedules with. Each
 * public method opens its own context and saves once. Marking a calendar as default clears the
 * flag on every other calendar in that same save. Archiving only flags the calendar, and
 * GetWorkingDayOptionsForProjectAsync then gives the parameterless WorkingDayOptions to any
 * project whose calendar is unset, missing or archived. Exceptions are looked up by calendar and
 * date, so a second request for a date that already has one updates that row.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Scheduling;

public sealed class ProjectCalendarFilter
{
    public string? SearchText { get; set; }
    /// <summary>
    /// False hides archived calendars from ListAsync.
    /// </summary>
    public bool IncludeArchived { get; set; }
}

public sealed class ProjectCalendarRequest
{
    [Required(ErrorMessage = "Calendar name is required.")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// Bit n stands for (DayOfWeek)n. SaveAsync keeps only the low seven bits.
    /// </summary>
    public int WorkingDaysMask { get; set; } = WeekdayMask.MondayToFriday;
}

public sealed class ProjectCalendarExceptionRequest
{
    public DateOnly Date { get; set; }
    /// <summary>
    /// Becomes the value for this date in WorkingDayOptions.Exceptions.
    /// </summary>
    public bool IsWorkingDay { get; set; }

    [Required(ErrorMessage = "Exception name is required.")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Notes { get; set; }
}

public sealed record ProjectCalendarExceptionRow(int Id, DateOnly Date, bool IsWorkingDay, string Name, string? Notes);

/// <summary>A calendar with its exceptions by date and the number of live projects using it.</summary>
public sealed record ProjectCalendarSummary(ProjectCalendar Calendar, int ActiveProjectCount, IReadOnlyList<ProjectCalendarExceptionRow> Exceptions);

/// <summary>
/// Project working calendars: weekdays by mask (bit 1 &lt;&lt; (int)DayOfWeek), one default,
/// dated exceptions, and the calendar a project schedules with. Assigning or clearing a calendar
/// never touches activity dates. Rule failures throw <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class ProjectCalendarService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// Tests one bit per weekday, Sunday = bit 0. For example, mask 34 = 2 | 32 gives Monday (bit
    /// 1) and Friday (bit 5), in DayOfWeek order.
    /// </summary>
    public static IEnumerable<DayOfWeek> DaysFromMask(int mask) =>
        Enum.GetValues<DayOfWeek>().Where(day => (mask & (1 << (int)day)) != 0);

    /// <summary>
    /// The inverse of DaysFromMask: [Monday, Friday] gives 2 | 32 = 34. Repeated days change
    /// nothing, and an empty list gives 0.
    /// </summary>
    public static int MaskFromDays(IEnumerable<DayOfWeek> days) =>
        days.Aggregate(0, (mask, day) => mask | (1 << (int)day));

    /// <summary>
    /// Includes each calendar's exceptions. Archived calendars are filtered out unless the filter
    /// asks for them.
    /// </summary>
    public async Task<IEnumerable<ProjectCalendar>> ListAsync(ProjectCalendarFilter filter, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var query = db.ProjectCalendars.AsNoTracking().Include(calendar => calendar.Exceptions).AsQueryable();
        if (!filter.IncludeArchived) query = query.Where(calendar => !calendar.IsArchived);
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            // Both the search text and the columns are lower-cased, so the match ignores case.
            var search = filter.SearchText.Trim().ToLower();
            query = query.Where(calendar => calendar.Name.ToLower().Contains(search) || (calendar.Description != null && calendar.Description.ToLower().Contains(search)));
        }

        // The default calendar comes first, then the rest by name.
        return await query.OrderByDescending(calendar => calendar.IsDefault).ThenBy(calendar => calendar.Name).ToListAsync(ct);
    }

    /// <summary>Null when the calendar does not exist.</summary>
    public async Task<ProjectCalendarSummary?> GetSummaryAsync(int id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var calendar = await db.ProjectCalendars.AsNoTracking().Include(item => item.Exceptions).FirstOrDefaultAsync(item => item.Id == id, ct);
        if (calendar is null) return null;
        // Counts only non-archived projects that point at this calendar.
        var projects = await db.Projects.CountAsync(project => project.ProjectCalendarId == id && !project.IsArchived, ct);
        // Exceptions are returned by date, earliest first.
        var exceptions = calendar.Exceptions.OrderBy(item => item.Date)
            .Select(item => new ProjectCalendarExceptionRow(item.Id, item.Date, item.IsWorkingDay, item.Name, item.Notes)).ToList();
        return new ProjectCalendarSummary(calendar, projects, exceptions);
    }

    public Task<ProjectCalendar> CreateAsync(ProjectCalendarRequest request, CancellationToken ct = default) => SaveAsync(null, request, ct);

    public Task<ProjectCalendar> UpdateAsync(int id, ProjectCalendarRequest request, CancellationToken ct = default) => SaveAsync(id, request, ct);

    /// <summary>
    /// Shared by create (null id) and update. A blank name throws before any database work, and an
    /// unknown id throws instead of creating a calendar.
    /// </summary>
    private async Task<ProjectCalendar> SaveAsync(int? id, ProjectCalendarRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) throw new InvalidOperationException("Calendar name is required.");
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var calendar = id is null ? new ProjectCalendar() : await db.ProjectCalendars.FirstOrDefaultAsync(item => item.Id == id, ct)
            ?? throw new InvalidOperationException("Project calendar was not found.");
        calendar.Name = request.Name.Trim();
        calendar.Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        calendar.IsDefault = request.IsDefault;
        // The & 127 drops bits above Saturday: 130 becomes 2, which is Monday only.
        calendar.WorkingDaysMask = request.WorkingDaysMask & 127;
        calendar.UpdatedAt = DateTime.UtcNow;
        if (id is null) db.ProjectCalendars.Add(calendar);
        // Clearing IsDefault on a calendar does not promote another one, so a save can leave no
        // default. A new calendar still has Id 0 here, so every existing default is cleared.
        if (request.IsDefault)
        {
            // Only one calendar stays the default.
            await db.ProjectCalendars.Where(item => item.IsDefault && item.Id != calendar.Id).ForEachAsync(item => item.IsDefault = false, ct);
        }

        // The calendar and any cleared default flags are written together.
        await db.SaveChangesAsync(ct);
        return calendar;
    }

    /// <summary>
    /// Only flags the row; projects keep their ProjectCalendarId, and scheduling falls back to the
    /// default options for them.
    /// </summary>
    public async Task ArchiveAsync(int id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var calendar = await db.ProjectCalendars.FirstOrDefaultAsync(item => item.Id == id, ct)
            ?? throw new InvalidOperationException("Project calendar was not found.");
        calendar.IsArchived = true;
        calendar.ArchivedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Adds the exception for the date, or updates the one already on that date.</summary>
    public async Task AddOrUpdateExceptionAsync(int calendarId, ProjectCalendarExceptionRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) throw new InvalidOperationException("Exception name is required.");
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Exceptions can be added to or changed on active calendars only.
        if (!await db.ProjectCalendars.AnyAsync(item => item.Id == calendarId && !item.IsArchived, ct))
            throw new InvalidOperationException("Select an active project calendar before adding exceptions.");
        var exception = await db.ProjectCalendarExceptions.FirstOrDefaultAsync(item => item.ProjectCalendarId == calendarId && item.Date == request.Date, ct);
        if (exception is null)
        {
            exception = new ProjectCalendarException { ProjectCalendarId = calendarId, Date = request.Date };
            db.ProjectCalendarExceptions.Add(exception);
        }
        else
        {
            // Only an existing row gets UpdatedAt; a new row leaves it unset here.
            exception.UpdatedAt = DateTime.UtcNow;
        }

        exception.IsWorkingDay = request.IsWorkingDay;
        exception.Name = request.Name.Trim();
        exception.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The exception must belong to the given calendar; otherwise the call throws as not found.
    /// </summary>
    public async Task RemoveExceptionAsync(int calendarId, int exceptionId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var exception = await db.ProjectCalendarExceptions.FirstOrDefaultAsync(item => item.Id == exceptionId && item.ProjectCalendarId == calendarId, ct)
            ?? throw new InvalidOperationException("Calendar exception was not found.");
        db.ProjectCalendarExceptions.Remove(exception);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Throws for an archived or unknown project, or an archived or unknown calendar, before
    /// anything changes.
    /// </summary>
    public async Task AssignCalendarToProjectAsync(int projectId, int calendarId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var project = await FindLiveProjectAsync(db, projectId, ct);
        if (!await db.ProjectCalendars.AnyAsync(item => item.Id == calendarId && !item.IsArchived, ct))
            throw new InvalidOperationException("Select an active project calendar.");
        project.ProjectCalendarId = calendarId;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Afterwards the project schedules with the default WorkingDayOptions.
    /// </summary>
    public async Task ClearProjectCalendarAssignmentAsync(int projectId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var project = await FindLiveProjectAsync(db, projectId, ct);
        project.ProjectCalendarId = null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The project's calendar when it is assigned, exists and is not archived; otherwise the
    /// Monday-Friday default with no exceptions.
    /// </summary>
    public async Task<WorkingDayOptions> GetWorkingDayOptionsForProjectAsync(int projectId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Null for an unknown project as well as an unassigned one, so both get the default
        // options.
        var calendarId = await db.Projects.Where(project => project.Id == projectId).Select(project => project.ProjectCalendarId).FirstOrDefaultAsync(ct);
        var calendar = calendarId is null ? null : await db.ProjectCalendars.AsNoTracking().Include(item => item.Exceptions)
            .FirstOrDefaultAsync(item => item.Id == calendarId && !item.IsArchived, ct);
        return calendar is null
            ? new WorkingDayOptions()
            : new WorkingDayOptions
            {
                ProjectCalendarId = calendar.Id,
                CalendarName = calendar.Name,
                WorkingDaysMask = calendar.WorkingDaysMask,
                Exceptions = calendar.Exceptions.GroupBy(item => item.Date).ToDictionary(group => group.Key, group => group.Last().IsWorkingDay)
            };
    }

    /// <summary>
    /// Shared lookup for the assignment methods. The project is tracked, so its changes are saved
    /// by the caller's SaveChangesAsync.
    /// </summary>
    private static async Task<Project> FindLiveProjectAsync(FacadePmDbContext db, int projectId, CancellationToken ct) =>
        await db.Projects.FirstOrDefaultAsync(project => project.Id == projectId && !project.IsArchived, ct)
        ?? throw new InvalidOperationException("Select an active project.");
}
