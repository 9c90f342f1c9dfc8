/*
 * Lets a user raise schedule change approval records for a project, review them by approving,
 * rejecting or superseding, and apply an approved one. Query-string values seed the creation
 * settings once at initialization; then the non-archived projects and the chosen project's
 * approvals are loaded. After each action, the service result is kept in approvalResult. The
 * approval list, the selected record and that record's guardrail rows are then reloaded, so the
 * detail view shows the new status. All service calls are scoped by projectId. The review and
 * apply actions do nothing until ViewAsync or a successful create has set selectedApproval.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleChangeApprovals
{
    private List<Project> projects = [];
    private List<ScheduleChangeApprovalRecord> approvals = [];
    private ScheduleChangeApprovalRecord? selectedApproval;
    private List<ScheduleGovernanceGuardrailRow> selectedApprovalGuardrails = [];
    private ScheduleChangeApprovalResult? approvalResult;
    /// <summary>
    /// A value of zero or below means no project is chosen, and the approval list is then left
    /// empty without calling the service.
    /// </summary>
    private int projectId;
    private DateOnly reportDate = DateOnly.FromDateTime(DateTime.Today);
    private int recoveryWorkingDays = 1;
    private int nearCriticalThreshold = 2;
    private bool applyHighPriority = true;
    private bool criticalOnly = true;
    private bool includeBaselineWarning;
    private bool allowNoFinishImpact;
    /// <summary>
    /// Passed to the service as ConfirmApply and reset to false only after a successful apply, so
    /// each later apply needs a fresh confirmation.
    /// </summary>
    private bool confirmApply;
    private string createdBy = "System/User";
    private string? notes;
    /// <summary>
    /// Used as the reviewer for approve, reject and supersede, and also as AppliedBy when applying.
    /// </summary>
    private string reviewedBy = "System/User";
    private string? reviewComments;
    private string? errorMessage;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private ScheduleGovernanceGuardrailService GuardrailService { get; set; } = default!;

    [Inject]
    private ScheduleChangeApprovalService ApprovalService { get; set; } = default!;

    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    [SupplyParameterFromQuery(Name = "reportDate")]
    public DateOnly? QueryReportDate { get; set; }

    [SupplyParameterFromQuery(Name = "recoveryWorkingDays")]
    public int? QueryRecoveryWorkingDays { get; set; }

    [SupplyParameterFromQuery(Name = "nearCriticalThreshold")]
    public int? QueryNearCriticalThreshold { get; set; }

    [SupplyParameterFromQuery(Name = "applyHighPriority")]
    public bool? QueryApplyHighPriority { get; set; }

    [SupplyParameterFromQuery(Name = "criticalOnly")]
    public bool? QueryCriticalOnly { get; set; }

    [SupplyParameterFromQuery(Name = "includeBaselineWarning")]
    public bool? QueryIncludeBaselineWarning { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // A query value replaces the field default only when it is present: for example,
        // ?recoveryWorkingDays=3 gives 3, and without it the value stays 1.
        projectId = ProjectId ?? projectId;
        reportDate = QueryReportDate ?? reportDate;
        recoveryWorkingDays = QueryRecoveryWorkingDays ?? recoveryWorkingDays;
        nearCriticalThreshold = QueryNearCriticalThreshold ?? nearCriticalThreshold;
        applyHighPriority = QueryApplyHighPriority ?? applyHighPriority;
        criticalOnly = QueryCriticalOnly ?? criticalOnly;
        includeBaselineWarning = QueryIncludeBaselineWarning ?? includeBaselineWarning;

        await LoadProjectsAsync();
        await LoadApprovalsAsync();
    }

    private async Task LoadProjectsAsync()
    {
        await using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task LoadApprovalsAsync()
    {
        // Clears the selection, its guardrails and the last result, so after switching projects no
        // record or message from the previous project stays shown.
        errorMessage = null;
        selectedApproval = null;
        selectedApprovalGuardrails = [];
        approvalResult = null;
        approvals = projectId <= 0
            ? []
            : (await ApprovalService.ListAsync(projectId)).ToList();
    }

    private async Task CreateApprovalAsync()
    {
        errorMessage = null;
        approvalResult = null;
        try
        {
            // Only InvalidOperationException is caught and shown as errorMessage; any other
            // exception from the service propagates.
            approvalResult = await ApprovalService.CreateAsync(new ScheduleChangeApprovalRequest
            {
                ProjectId = projectId,
                ReportDate = reportDate,
                RecoveryWorkingDays = recoveryWorkingDays,
                NearCriticalThresholdWorkingDays = nearCriticalThreshold,
                ApplyToHighPriorityDelayedActivities = applyHighPriority,
                ApplyOnlyToCriticalAndNearCriticalActivities = criticalOnly,
                IncludeBaselineWarning = includeBaselineWarning,
                AllowNoFinishImpactChanges = allowNoFinishImpact,
                CreatedBy = createdBy,
                Notes = notes
            });
            // When the result carries no Approval, a null id is passed, so the selection is
            // cleared.
            await RefreshAfterActionAsync(approvalResult.Approval?.Id);
        }
        catch (InvalidOperationException ex)
        {
            errorMessage = ex.Message;
        }
    }

    private async Task ViewAsync(int approvalId)
    {
        errorMessage = null;
        approvalResult = null;
        // The lookup is scoped to the current projectId; if it returns null, the guardrail rows
        // are set to empty instead of being requested.
        selectedApproval = await ApprovalService.GetAsync(projectId, approvalId);
        selectedApprovalGuardrails = selectedApproval is null
            ? []
            : (await GuardrailService.GetReportAsync(projectId, approvalRecordId: approvalId)).Rows.ToList();
    }

    /// <summary>
    /// Each review action hands ReviewAsync a delegate, which receives the selected record's id
    /// when it is invoked.
    /// </summary>
    private Task ApproveAsync() =>
        ReviewAsync(id => ApprovalService.ApproveAsync(projectId, id, reviewedBy, reviewComments));

    private Task RejectAsync() =>
        ReviewAsync(id => ApprovalService.RejectAsync(projectId, id, reviewedBy, reviewComments));

    private Task SupersedeAsync() =>
        ReviewAsync(id => ApprovalService.SupersedeAsync(projectId, id, reviewedBy, reviewComments));

    private async Task ApplyApprovedAsync()
    {
        // Without a selected record there is nothing to apply, so no request is sent.
        if (selectedApproval is null)
        {
            return;
        }

        errorMessage = null;
        approvalResult = await ApprovalService.ApplyApprovedAsync(new ScheduleChangeApprovalApplyRequest
        {
            ProjectId = projectId,
            ApprovalRecordId = selectedApproval.Id,
            ConfirmApply = confirmApply,
            AppliedBy = reviewedBy,
            Notes = reviewComments
        });
        // After a failed apply the confirmation stays ticked, so the user can retry without
        // setting it again.
        if (approvalResult.Succeeded)
        {
            confirmApply = false;
        }

        // The refresh runs whether or not the apply succeeded, so the list and detail always show
        // the stored state.
        await RefreshAfterActionAsync(selectedApproval.Id);
    }

    private async Task ReviewAsync(Func<int, Task<ScheduleChangeApprovalResult>> action)
    {
        if (selectedApproval is null)
        {
            return;
        }

        errorMessage = null;
        // Unlike CreateApprovalAsync, review actions have no try/catch, so service exceptions
        // propagate.
        approvalResult = await action(selectedApproval.Id);
        await RefreshAfterActionAsync(selectedApproval.Id);
    }

    private async Task RefreshAfterActionAsync(int? selectedId)
    {
        // Unlike LoadApprovalsAsync, this keeps approvalResult and errorMessage, so the outcome of
        // the action remains visible after reloading.
        approvals = projectId <= 0
            ? []
            : (await ApprovalService.ListAsync(projectId)).ToList();
        selectedApproval = selectedId is null
            ? null
            : await ApprovalService.GetAsync(projectId, selectedId.Value);
        selectedApprovalGuardrails = selectedApproval is null
            ? []
            : (await GuardrailService.GetReportAsync(projectId, approvalRecordId: selectedApproval.Id)).Rows.ToList();
    }

    /// <summary>
    /// Rejected, Superseded and Applied count as closed; every other status is treated as open.
    /// </summary>
    private static bool IsClosed(ScheduleChangeApprovalStatus status) =>
        status is ScheduleChangeApprovalStatus.Rejected
            or ScheduleChangeApprovalStatus.Superseded
            or ScheduleChangeApprovalStatus.Applied;

    /// <summary>
    /// A missing date shows as "n/a"; otherwise DateOnly.ToString formats it with the current
    /// culture.
    /// </summary>
    private static string DateText(DateOnly? date) =>
        date is null ? "n/a" : date.Value.ToString();

    /// <summary>
    /// Positive values get an explicit sign, negatives already carry theirs: 3 gives "+3 working
    /// day(s)", -2 gives "-2 working day(s)", and 0 gives "0 working day(s)".
    /// </summary>
    private static string MovementText(int? value) =>
        value switch
        {
            null => "n/a",
            > 0 => $"+{value} working day(s)",
            < 0 => $"{value} working day(s)",
            _ => "0 working day(s)"
        };
}
