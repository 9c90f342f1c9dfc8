/*
 * Backs a Blazor page that shows a schedule governance guardrail report for one project. On
 * startup it reads projectId from the query string, loads non-archived projects sorted by project
 * number, and fetches the report only when the id is positive. Any InvalidOperationException from
 * the service is shown as errorMessage.
 */
using FacadePM.Application.Scheduling;
using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace FacadePM.Web.Components.Pages;

public partial class ScheduleGovernanceGuardrails
{
    private ScheduleGovernanceGuardrailReport? report;
    private List<Project> projects = new();
    private int projectId;
    private string reviewText = string.Empty;
    private string? errorMessage;

    [Inject]
    private IDbContextFactory<FacadePmDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private ScheduleGovernanceGuardrailService GuardrailService { get; set; } = default!;

    [SupplyParameterFromQuery(Name = "projectId")]
    public int? ProjectId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // A missing query value becomes 0, which skips the report load below.
        projectId = ProjectId ?? 0;
        await LoadProjectsAsync();

        if (projectId > 0)
        {
            await LoadReportAsync();
        }
    }

    private async Task LoadProjectsAsync()
    {
        // Each load gets its own context from the factory, and the context is disposed when the
        // method returns.
        using var db = await DbFactory.CreateDbContextAsync();
        projects = await db.Projects
            .Where(project => !project.IsArchived)
            .OrderBy(project => project.ProjectNumber)
            .ToListAsync();
    }

    private async Task LoadReportAsync()
    {
        // Earlier results are cleared first, so a failed load leaves no stale report on screen.
        errorMessage = null;
        report = null;
        reviewText = string.Empty;

        try
        {
            report = await GuardrailService.GetReportAsync(projectId);
            reviewText = report.ReviewText;
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is caught here, and any other exception propagates.
            errorMessage = exception.Message;
        }
    }

    private static string IdText(int? value)
    {
        // IdText(null) returns "n/a", and IdText(42) returns "42".
        return value?.ToString() ?? "n/a";
    }
}
