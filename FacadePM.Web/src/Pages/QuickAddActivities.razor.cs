/*
 * Code-behind for a Blazor page where a user enters several facade activities at once as editable
 * rows and saves them in one batch. On load it reads non-archived projects, zones (with elevation
 * and building) and WBS nodes from a short-lived DbContext, then seeds three blank rows. Choosing
 * a project clears each row's zone and WBS choice and fetches a next-ID preview, while the default
 * zone and WBS choices fill only rows that are still empty. Saving runs ValidateRows, which
 * records errors on each row, then maps every row to a FacadeActivityRequest for
 * ActivityService.CreateManyAsync. Timeline helpers draw rows with valid planned dates as bars
 * positioned by percentage.
 */
using System.Globalization;
using FacadePM.Application.Activities;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class QuickAddActivities
{
    /// <summary>
    /// Mutable form state for one row; its Errors list is filled by ValidateRows.
    /// </summary>
    private sealed class QuickAddRow
    {
        public int? ZoneId { get; set; }

        public int? WbsNodeId { get; set; }

        public string Name { get; set; } = string.Empty;

        public ActivityType ActivityType { get; set; } = ActivityType.Production;

        public ActivityStatus Status { get; set; }

        public DateOnly? PlannedStartDate { get; set; }

        public DateOnly? PlannedFinishDate { get; set; }

        public DateOnly? ActualStartDate { get; set; }

        public DateOnly? ActualFinishDate { get; set; }

        public decimal PlannedQuantity { get; set; }

        public decimal ActualQuantity { get; set; }

        public string UnitOfMeasure { get; set; } = string.Empty;

        public string ResponsibleParty { get; set; } = string.Empty;

        public string? Notes { get; set; }

        public List<string> Errors { get; } = new();

        /// <summary>
        /// Copies every field except Errors, so a duplicate starts with no errors.
        /// </summary>
        public QuickAddRow Clone() => new()
        {
            ZoneId = ZoneId,
            WbsNodeId = WbsNodeId,
            Name = Name,
            ActivityType = ActivityType,
            Status = Status,
            PlannedStartDate = PlannedStartDate,
            PlannedFinishDate = PlannedFinishDate,
            ActualStartDate = ActualStartDate,
            ActualFinishDate = ActualFinishDate,
            PlannedQuantity = PlannedQuantity,
            ActualQuantity = ActualQuantity,
            UnitOfMeasure = UnitOfMeasure,
            ResponsibleParty = ResponsibleParty,
            Notes = Notes,
        };
    }

    private enum QuickAddDisplayMode
    {
        Table,
        Split,
        Timeline,
    }

    /// <summary>
    /// Hold every value of each enum.
    /// </summary>
    private readonly ActivityType[] activityTypes = Enum.GetValues<ActivityType>();
    private readonly ActivityStatus[] statuses = Enum.GetValues<ActivityStatus>();
    private readonly List<QuickAddRow> rows = new();
    private List<Project> projects = new();
    private List<Zone> zones = new();
    private List<ProjectWbsNode> wbsNodes = new();
    /// <summary>
    /// Zero means no project is selected; validation, the ID preview and the zone/WBS filters treat
    /// any value &lt;= 0 that way.
    /// </summary>
    private int selectedProjectId;
    private int? defaultZoneId;
    private int? defaultWbsNodeId;
    private QuickAddDisplayMode displayMode = QuickAddDisplayMode.Table;
    /// <summary>
    /// "Auto" is the value GetActivityIdPreview checks to fall back to showing "Auto" for every
    /// row.
    /// </summary>
    private string nextActivityIdPreview = "Auto";
    private string? errorMessage;
    private string? statusMessage;

    protected override async Task OnInitializedAsync()
    {
        // The context is disposed when this method ends, so the loaded lists are not tracked by it
        // afterwards.
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
        // Elevation and Building are loaded here so ProjectZones can filter on Building.ProjectId
        // in memory.
        zones = await db.Zones
            .Include(zone => zone.Elevation)
            .ThenInclude(elevation => elevation!.Building)
            .Where(zone => !zone.IsArchived)
            .OrderBy(zone => zone.Name)
            .ToListAsync();
        wbsNodes = await db.ProjectWbsNodes
            .Where(node => !node.IsArchived)
            .OrderBy(node => node.Code)
            .ToListAsync();

        AddRow();
        AddRow();
        AddRow();
    }

    private async Task ProjectChangedAsync(ChangeEventArgs args)
    {
        // An empty or non-numeric value becomes 0, meaning no project.
        selectedProjectId = int.TryParse(args.Value?.ToString(), out var value) ? value : 0;
        defaultZoneId = null;
        defaultWbsNodeId = null;
        // Zones and WBS nodes belong to a project, so choices made under the previous project are
        // dropped along with stale errors.
        foreach (var row in rows)
        {
            row.ZoneId = null;
            row.WbsNodeId = null;
            row.Errors.Clear();
        }

        // This runs even when the project is cleared to 0, and GetActivityIdPreview ignores the
        // result in that case.
        nextActivityIdPreview = await ActivityService.PreviewNextActivityIdAsync(selectedProjectId);
    }

    private void DefaultZoneChanged(ChangeEventArgs args)
    {
        defaultZoneId = int.TryParse(args.Value?.ToString(), out var value) ? value : null;
        // Only rows without a zone take the default, so a zone picked by hand on a row is kept.
        foreach (var row in rows.Where(row => row.ZoneId is null))
        {
            row.ZoneId = defaultZoneId;
        }
    }

    private void DefaultWbsChanged(ChangeEventArgs args)
    {
        defaultWbsNodeId = int.TryParse(args.Value?.ToString(), out var value) ? value : null;
        foreach (var row in rows.Where(row => row.WbsNodeId is null))
        {
            row.WbsNodeId = defaultWbsNodeId;
        }
    }

    private void AddRow()
    {
        // New rows take the current defaults and a planned window from today to 14 days later.
        rows.Add(new QuickAddRow
        {
            ZoneId = defaultZoneId,
            WbsNodeId = defaultWbsNodeId,
            PlannedStartDate = DateOnly.FromDateTime(DateTime.Today),
            PlannedFinishDate = DateOnly.FromDateTime(DateTime.Today.AddDays(14)),
            UnitOfMeasure = "m2",
        });
    }

    private void DuplicateRow(QuickAddRow source)
    {
        // The copy goes directly after its source; IndexOf matches by reference because
        // QuickAddRow does not override Equals.
        rows.Insert(rows.IndexOf(source) + 1, source.Clone());
    }

    private void DeleteRow(QuickAddRow row)
    {
        rows.Remove(row);
        // At least one row always remains to edit.
        if (rows.Count == 0)
            AddRow();
    }

    private void ClearRows()
    {
        rows.Clear();
        errorMessage = null;
        statusMessage = null;
        AddRow();
        AddRow();
        AddRow();
    }

    private async Task SaveAllAsync()
    {
        errorMessage = null;
        statusMessage = null;
        if (!ValidateRows())
        {
            errorMessage = "Fix row validation errors before saving.";
            return;
        }

        // ValidateRows has rejected rows missing either planned date, so the .Value reads below do
        // not throw.
        var requests = rows.Select(row => new FacadeActivityRequest
        {
            ProjectId = selectedProjectId,
            ZoneId = row.ZoneId,
            WbsNodeId = row.WbsNodeId,
            Name = row.Name,
            ActivityType = row.ActivityType,
            Status = row.Status,
            PlannedStartDate = row.PlannedStartDate!.Value,
            PlannedFinishDate = row.PlannedFinishDate!.Value,
            ActualStartDate = row.ActualStartDate,
            ActualFinishDate = row.ActualFinishDate,
            PlannedQuantity = row.PlannedQuantity,
            ActualQuantity = row.ActualQuantity,
            UnitOfMeasure = row.UnitOfMeasure,
            ResponsibleParty = row.ResponsibleParty,
            Notes = row.Notes,
        }).ToList();

        try
        {
            // Rows are cleared only after this call succeeds, so a failed save leaves the user's
            // entries in place.
            var created = await ActivityService.CreateManyAsync(requests);
            statusMessage = $"Saved {created.Count} activities.";
            rows.Clear();
            AddRow();
            AddRow();
            AddRow();
            nextActivityIdPreview = await ActivityService.PreviewNextActivityIdAsync(selectedProjectId);
        }
        catch (InvalidOperationException exception)
        {
            errorMessage = exception.Message;
        }
        catch (DbUpdateException)
        {
            // A database update failure is reported as a likely duplicate Activity ID rather than
            // showing the exception text.
            errorMessage = "Activities could not be saved. Check that Activity IDs are unique within the selected project.";
        }
    }

    private bool ValidateRows()
    {
        foreach (var row in rows)
        {
            // Errors from an earlier attempt are cleared first, so each row shows only its current
            // problems.
            row.Errors.Clear();
            // The project check is added to every row, so each row shows why it cannot be saved.
            if (selectedProjectId <= 0) row.Errors.Add("Select a project.");
            if (string.IsNullOrWhiteSpace(row.Name)) row.Errors.Add("Name is required.");
            if (row.PlannedStartDate is null) row.Errors.Add("Planned start is required.");
            if (row.PlannedFinishDate is null) row.Errors.Add("Planned finish is required.");
            if (row.PlannedStartDate is not null && row.PlannedFinishDate is not null && row.PlannedFinishDate < row.PlannedStartDate)
                row.Errors.Add("Planned finish must be on or after planned start.");
            if (row.ActualStartDate is not null && row.ActualFinishDate is not null && row.ActualFinishDate < row.ActualStartDate)
                row.Errors.Add("Actual finish must be on or after actual start.");
            if (row.PlannedQuantity < 0 || row.ActualQuantity < 0)
                row.Errors.Add("Quantities cannot be negative.");
            if (string.IsNullOrWhiteSpace(row.UnitOfMeasure)) row.Errors.Add("Unit is required.");
            if (string.IsNullOrWhiteSpace(row.ResponsibleParty)) row.Errors.Add("Responsible party is required.");
        }

        // Every row is checked before this returns, so all rows get their errors rather than
        // stopping at the first bad one.
        return rows.All(row => row.Errors.Count == 0);
    }

    /// <summary>
    /// Estimates each row's ID by dropping the first character of the preview, parsing the rest and
    /// adding 10 per row index. For example, a preview of "F0120" gives 120, so the row at index 2
    /// shows F0140; anything that does not parse shows "Auto".
    /// </summary>
    private string GetActivityIdPreview(int rowIndex)
    {
        if (selectedProjectId <= 0 || nextActivityIdPreview == "Auto")
            return "Auto";

        if (int.TryParse(nextActivityIdPreview[1..], out var next))
            return $"F{next + rowIndex * 10:0000}";

        return "Auto";
    }

    /// <summary>
    /// True only when both planned dates are set and finish is not before start; same-day
    /// activities count.
    /// </summary>
    private static bool HasValidPlannedDates(QuickAddRow row)
        => row.PlannedStartDate is not null && row.PlannedFinishDate is not null && row.PlannedFinishDate >= row.PlannedStartDate;

    /// <summary>
    /// With no project selected every zone is offered; otherwise only zones whose building belongs
    /// to the project, which excludes zones lacking an elevation or building.
    /// </summary>
    private IEnumerable<Zone> ProjectZones => selectedProjectId <= 0
        ? zones
        : zones.Where(zone => zone.Elevation?.Building?.ProjectId == selectedProjectId);

    private IEnumerable<ProjectWbsNode> ProjectWbsNodes => selectedProjectId <= 0
        ? wbsNodes
        : wbsNodes.Where(node => node.ProjectId == selectedProjectId);

    /// <summary>
    /// Each row's position in rows is kept alongside it so the timeline can use the same index as
    /// the ID preview.
    /// </summary>
    private IReadOnlyList<(QuickAddRow Row, int Index)> ScheduledRows =>
        rows.Select((row, index) => (Row: row, Index: index))
            .Where(item => HasValidPlannedDates(item.Row))
            .ToList();

    private IReadOnlyList<(QuickAddRow Row, int Index)> UnscheduledRows =>
        rows.Select((row, index) => (Row: row, Index: index))
            .Where(item => !HasValidPlannedDates(item.Row))
            .ToList();

    /// <summary>
    /// Min and Max on an empty sequence of DateOnly throw, so these need at least one scheduled
    /// row.
    /// </summary>
    private DateOnly TimelineStart => ScheduledRows.Min(item => item.Row.PlannedStartDate!.Value);

    private DateOnly TimelineFinish => ScheduledRows.Max(item => item.Row.PlannedFinishDate!.Value);

    private string GetBarStyle(QuickAddRow row)
    {
        // Days are counted inclusively. For a timeline from the 1st to the 10th, totalDays is 10;
        // a row from the 3rd to the 4th has offset 2 and duration 2, giving left 20% and width
        // 20%. Width never drops below 2%, so a one-day bar on a long timeline stays visible.
        var totalDays = Math.Max(1, TimelineFinish.DayNumber - TimelineStart.DayNumber + 1);
        var offsetDays = row.PlannedStartDate!.Value.DayNumber - TimelineStart.DayNumber;
        var durationDays = row.PlannedFinishDate!.Value.DayNumber - row.PlannedStartDate!.Value.DayNumber + 1;
        var left = offsetDays / (decimal)totalDays * 100m;
        var width = Math.Max(durationDays / (decimal)totalDays * 100m, 2m);
        // The invariant culture keeps a dot as the decimal separator, which CSS requires.
        return string.Create(CultureInfo.InvariantCulture, $"left: {left:0.##}%; width: {width:0.##}%;");
    }

    /// <summary>
    /// Gives the yyyy-MM-dd form for date inputs; null becomes an empty string.
    /// </summary>
    private static string FormatDate(DateOnly? date) => date?.ToString("yyyy-MM-dd") ?? string.Empty;

    /// <summary>
    /// Empty or unparsable input becomes null, clearing the date.
    /// </summary>
    private static DateOnly? ParseDate(ChangeEventArgs args)
        => DateOnly.TryParse(args.Value?.ToString(), out var value) ? value : null;
}
