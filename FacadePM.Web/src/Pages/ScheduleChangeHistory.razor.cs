/*
 * Drives a page that lists schedule-change apply audits and their reversals, optionally narrowed
 * to one project taken from the query string. LoadAsync fills projects, audits and reversals and
 * clears any selection. ViewAsync picks one audit and asks the reversal service for a preview.
 * ReverseAsync sends that audit to the service with the confirmation flag, author and notes, then
 * reloads the audit, its preview and the reversal list. Each method opens its own short-lived
 * database context from the factory.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleChangeHistory : ComponentBase
{
    [Inject] private ScheduleChangeReversalService ReversalService { get; set; } = default!;
    [Inject] private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    private List<Project> projects = new();
    private List<ScheduleChangeApplyAudit> audits = new();
    private List<ScheduleChangeReversalAudit> reversals = new();
    private ScheduleChangeApplyAudit? selectedAudit;
    private ScheduleChangeReversalPreview? reversalPreview;
    private ScheduleChangeReversalResult? reversalResult;
    private int projectId;
    private bool confirmReversal;
    private string reversedBy = "System/User";
    private string? reversalNotes;
    private string? errorMessage;

    protected override async Task OnInitializedAsync()
    {
        // The pattern rejects both null and non-positive values, so a missing or zero query value
        // leaves projectId at 0, which means no project filter.
        if (ProjectId is > 0)
        {
            projectId = ProjectId.Value;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();

        var query = db.ScheduleChangeApplyAudits
            .Include(audit => audit.Project)
            .Include(audit => audit.Rows)
            .AsQueryable();

        // A projectId of 0 or below returns audits for every project, archived ones included,
        // because only the project list filters on IsArchived.
        if (projectId > 0)
        {
            query = query.Where(audit => audit.ProjectId == projectId);
        }

        audits = await query
            .OrderByDescending(audit => audit.AppliedAt)
            .ToListAsync();

        // The same all-projects rule is written inside the predicate here, so one query covers
        // both the filtered and unfiltered cases.
        reversals = await db.ScheduleChangeReversalAudits
            .Where(reversal => projectId <= 0 || reversal.ProjectId == projectId)
            .OrderByDescending(reversal => reversal.ReversedAt)
            .ToListAsync();

        // Clearing the selection on every reload keeps the page from showing a preview or result
        // for an audit the new filter may exclude.
        selectedAudit = null;
        reversalPreview = null;
        reversalResult = null;
        errorMessage = null;
    }

    private async Task ViewAsync(int id)
    {
        errorMessage = null;
        reversalResult = null;
        // Resetting the flag means a confirmation ticked for one audit never carries over to
        // another.
        confirmReversal = false;

        await using var db = await DbFactory.CreateDbContextAsync();
        selectedAudit = await db.ScheduleChangeApplyAudits
            .Include(audit => audit.Rows)
            .FirstOrDefaultAsync(audit => audit.Id == id);

        if (selectedAudit is not null)
        {
            reversalPreview = await ReversalService.PreviewAsync(new ScheduleChangeReversalRequest
            {
                ProjectId = selectedAudit.ProjectId,
                ScheduleChangeApplyAuditId = selectedAudit.Id
            });
        }
    }

    private async Task ReverseAsync()
    {
        errorMessage = null;
        reversalResult = null;

        if (selectedAudit is null)
        {
            errorMessage = "Select an apply audit before reversing.";
            return;
        }

        try
        {
            // The service receives confirmReversal as set by the user.
            reversalResult = await ReversalService.ReverseAsync(new ScheduleChangeReversalRequest
            {
                ProjectId = selectedAudit.ProjectId,
                ScheduleChangeApplyAuditId = selectedAudit.Id,
                ConfirmReversal = confirmReversal,
                ReversedBy = reversedBy,
                Notes = reversalNotes
            });

            // These steps run only after a successful reversal. After an InvalidOperationException
            // the flag keeps its value and only the message is shown.
            confirmReversal = false;
            // Rereading the audit and requesting a new preview makes the detail view reflect the
            // reversal just recorded.
            await RefreshSelectedAuditAsync(selectedAudit.Id);
            await LoadReversalsAsync();
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task RefreshSelectedAuditAsync(int id)
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        selectedAudit = await db.ScheduleChangeApplyAudits
            .Include(audit => audit.Rows)
            .FirstOrDefaultAsync(audit => audit.Id == id);

        if (selectedAudit is not null)
        {
            reversalPreview = await ReversalService.PreviewAsync(new ScheduleChangeReversalRequest
            {
                ProjectId = selectedAudit.ProjectId,
                ScheduleChangeApplyAuditId = selectedAudit.Id
            });
        }
    }

    private async Task ResetAsync()
    {
        // LoadAsync reads only projectId. ProjectId is cleared as well so both fields agree that
        // no filter is active.
        projectId = 0;
        ProjectId = null;
        await LoadAsync();
    }

    private async Task LoadReversalsAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        reversals = await db.ScheduleChangeReversalAudits
            .Where(reversal => projectId <= 0 || reversal.ProjectId == projectId)
            .OrderByDescending(reversal => reversal.ReversedAt)
            .ToListAsync();
    }

    /// <summary>
    /// A date prints as DateOnly's default string form, and a missing date prints as "n/a".
    /// </summary>
    private static string DateText(DateOnly? date) => date?.ToString() ?? "n/a";

    private string ReversalText(int applyAuditId)
    {
        // Reversals are sorted newest first, so if one audit has several reversals, this shows the
        // most recent.
        var reversal = reversals.FirstOrDefault(item => item.ScheduleChangeApplyAuditId == applyAuditId);
        return reversal is null
            ? "Not reversed"
            : $"Reversed {reversal.ReversedAt.ToLocalTime()} by {reversal.ReversedBy}";
    }

    private static string VarianceText(int? value)
    {
        if (!value.HasValue)
        {
            return "n/a";
        }

        // A positive value gets an explicit plus sign, while a negative one already carries its
        // minus. For example, 3 gives "+3 working day(s)", -2 gives "-2 working day(s)" and 0
        // gives "0 working day(s)".
        return value.Value > 0
            ? $"+{value.Value} working day(s)"
            : value.Value < 0
                ? $"{value.Value} working day(s)"
                : "0 working day(s)";
    }
}
