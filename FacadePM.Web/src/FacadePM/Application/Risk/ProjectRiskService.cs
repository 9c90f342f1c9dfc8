using System.Globalization;
using FacadePM.Application.Admin;
using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Risk;

/// <summary>
/// Register tiles over the non-archived risks: open (not closed), high or extreme (open, residual
/// 12 or more), overdue reviews, risks with an overdue live action, open opportunities, the mean
/// residual score (one decimal, 0 when there are none) and closed risks.
/// </summary>
public sealed record ProjectRiskSummary(int TotalOpen, int HighOrExtreme, int OverdueReviews, int OverdueActions, int Opportunities, double AverageResidualScore, int Closed = 0);

/// <summary>A review or reassessment; its status and residual scores become the risk's own.</summary>
public sealed record RiskReviewRequest(int ProjectRiskId, string Reviewer, RiskStatus Status, int ResidualProbability, int ResidualImpact, string ReviewNote);

/// <summary>
/// The project risk register: scoring, exposure windows, treatment actions and reviews, one context
/// per call. Rule violations throw <see cref="InvalidOperationException"/> with a message the page
/// shows as is; every change is written to the audit log under the actor's name.
/// </summary>
public sealed class ProjectRiskService(IDbContextFactory<FacadePmDbContext> dbFactory, ApplicationAuditService audit)
{
    public const string NumberClashMessage = "Another user saved this risk number at the same time. The numbers were refreshed; please review and save again.";
    public const string ReviewRequiredMessage = "Reviewer and note are required for a reassessment.";
    private const string NotFoundMessage = "The risk no longer exists.";

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Score bands of P x I: below 6 Low, 6 to 11 Medium, 12 to 19 High, 20 and above Extreme.</summary>
    public static string Rating(int score) => score switch { < 6 => "Low", < 12 => "Medium", < 20 => "High", _ => "Extreme" };

    /// <summary>
    /// "Not dated" without a start, "Upcoming" before it, "Expired" after a set finish, else
    /// "Active" (an open-ended window never expires).
    /// </summary>
    public static string ExposureStatus(ProjectRisk risk, DateOnly today) =>
        risk.ExposureStartDate is not { } start ? "Not dated"
        : start > today ? "Upcoming"
        : risk.ExposureFinishDate < today ? "Expired"
        : "Active";

    /// <summary>A review due before today on a risk that is not closed; due today is not overdue.</summary>
    public static bool IsReviewOverdue(ProjectRisk risk, DateOnly today) => risk.Status != RiskStatus.Closed && risk.ReviewDueDate < today;

    /// <summary>The filtered register by risk number, with the linked activity and WBS node.</summary>
    public async Task<List<ProjectRisk>> ListAsync(ProjectRiskFilter filter)
    {
        var today = Today;
        await using var db = await dbFactory.CreateDbContextAsync();
        IQueryable<ProjectRisk> query = db.ProjectRisks.AsNoTracking().Include(r => r.FacadeActivity).Include(r => r.WbsNode);
        if (filter.ProjectId is > 0)
            query = query.Where(r => r.ProjectId == filter.ProjectId);
        if (!filter.IncludeArchived)
            query = query.Where(r => !r.IsArchived);
        if (filter.Status is not null)
            query = query.Where(r => r.Status == filter.Status);
        if (filter.Category is not null)
            query = query.Where(r => r.Category == filter.Category);
        if (filter.MinimumResidualScore is > 0)
            query = query.Where(r => r.ResidualProbability * r.ResidualImpact >= filter.MinimumResidualScore);
        if (filter.OverdueReviewsOnly)
            query = query.Where(r => r.Status != RiskStatus.Closed && r.ReviewDueDate < today);
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            var pattern = $"%{filter.SearchText.Trim()}%";
            query = query.Where(r => EF.Functions.Like(r.RiskNumber, pattern) || EF.Functions.Like(r.Title, pattern)
                || EF.Functions.Like(r.RiskOwner, pattern) || EF.Functions.Like(r.Cause!, pattern) || EF.Functions.Like(r.Consequence!, pattern));
        }
        var risks = await query.OrderBy(r => r.RiskNumber).ToListAsync();
        return risks.Where(r => (!filter.ActiveExposureOnly || ExposureStatus(r, today) == "Active")
                && (!filter.ExpiredExposureOnly || ExposureStatus(r, today) == "Expired" && r.Status != RiskStatus.Closed)
                && (filter.UpcomingExposureDays is not { } days || r.ExposureStartDate > today && r.ExposureStartDate <= today.AddDays(days)))
            .ToList();
    }

    /// <summary>The tiles of one project, or of every project when <paramref name="projectId"/> is null.</summary>
    public async Task<ProjectRiskSummary> GetSummaryAsync(int? projectId)
    {
        var today = Today;
        await using var db = await dbFactory.CreateDbContextAsync();
        var risks = await db.ProjectRisks.AsNoTracking().Include(r => r.TreatmentActions)
            .Where(r => !r.IsArchived && (projectId == null || r.ProjectId == projectId)).ToListAsync();
        var live = risks.Where(r => r.Status != RiskStatus.Closed).ToList();
        return new ProjectRiskSummary(
            live.Count,
            live.Count(r => r.ResidualScore >= 12),
            live.Count(r => IsReviewOverdue(r, today)),
            risks.Count(r => r.TreatmentActions.Any(a => !a.IsArchived && a.DueDate < today && a.Status is not (RiskActionStatus.Completed or RiskActionStatus.Cancelled))),
            live.Count(r => r.Category == RiskCategory.Opportunity),
            risks.Count == 0 ? 0 : Math.Round(risks.Average(r => r.ResidualScore), 1),
            risks.Count - live.Count);
    }

    /// <summary>"R" and three digits after the highest "R" + digits number of the project, archived ones included.</summary>
    public async Task<string> GetNextRiskNumberAsync(int projectId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var numbers = await db.ProjectRisks.Where(r => r.ProjectId == projectId).Select(r => r.RiskNumber).ToListAsync();
        var highest = numbers.Select(n => n.StartsWith('R') && int.TryParse(n.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0)
            .DefaultIfEmpty().Max();
        return $"R{highest + 1:000}";
    }

    /// <summary>The risk with its actions, review history, activity and WBS node, untracked.</summary>
    public async Task<ProjectRisk?> GetAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ProjectRisks.AsNoTracking().AsSplitQuery()
            .Include(r => r.TreatmentActions).Include(r => r.ReviewHistory).Include(r => r.FacadeActivity).Include(r => r.WbsNode)
            .FirstOrDefaultAsync(r => r.Id == id);
    }

    /// <summary>
    /// Stores a new risk. A number already used in the project (archived risks included) gets the
    /// next free number written back into <paramref name="risk"/> and throws <see cref="NumberClashMessage"/>.
    /// </summary>
    public async Task<ProjectRisk> CreateAsync(ProjectRisk risk, string actor)
    {
        EntityValidator.Validate(risk);
        await using var db = await dbFactory.CreateDbContextAsync();
        if (await NumberTakenAsync(db, risk))
            await ThrowNumberClashAsync(risk);
        risk.CreatedAtUtc = DateTime.UtcNow;
        db.ProjectRisks.Add(risk);
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            risk.Id = 0;
            if (!await NumberTakenAsync(db, risk))
                throw;
            await ThrowNumberClashAsync(risk);
        }
        await AuditAsync("RiskCreated", $"{risk.RiskNumber} {risk.Title} created.", risk.Id, actor);
        return risk;
    }

    /// <summary>Writes the form's values over the stored risk; creation time and archive flag stay.</summary>
    public async Task<ProjectRisk> UpdateAsync(ProjectRisk risk, string actor)
    {
        EntityValidator.Validate(risk);
        await using var db = await dbFactory.CreateDbContextAsync();
        var stored = await db.ProjectRisks.FirstOrDefaultAsync(r => r.Id == risk.Id) ?? throw new InvalidOperationException(NotFoundMessage);
        var (created, archived) = (stored.CreatedAtUtc, stored.IsArchived);
        db.Entry(stored).CurrentValues.SetValues(risk);
        (stored.CreatedAtUtc, stored.IsArchived, stored.UpdatedAtUtc) = (created, archived, DateTime.UtcNow);
        await db.SaveChangesAsync();
        await AuditAsync("RiskUpdated", $"{stored.RiskNumber} {stored.Title} updated.", stored.Id, actor);
        return stored;
    }

    public async Task ArchiveAsync(int id, string actor)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var risk = await db.ProjectRisks.FirstOrDefaultAsync(r => r.Id == id) ?? throw new InvalidOperationException(NotFoundMessage);
        (risk.IsArchived, risk.UpdatedAtUtc) = (true, DateTime.UtcNow);
        await db.SaveChangesAsync();
        await AuditAsync("RiskArchived", $"{risk.RiskNumber} archived.", id, actor);
    }

    /// <summary>Adds a treatment action to the risk named by its ProjectRiskId, in the risk's project.</summary>
    public async Task AddActionAsync(RiskTreatmentAction action, string actor)
    {
        EntityValidator.Validate(action);
        await using var db = await dbFactory.CreateDbContextAsync();
        var risk = await db.ProjectRisks.AsNoTracking().FirstOrDefaultAsync(r => r.Id == action.ProjectRiskId) ?? throw new InvalidOperationException(NotFoundMessage);
        (action.ProjectId, action.CreatedAtUtc) = (risk.ProjectId, DateTime.UtcNow);
        db.RiskTreatmentActions.Add(action);
        await db.SaveChangesAsync();
        await AuditAsync("RiskActionAdded", $"{action.ActionNumber} added to {risk.RiskNumber}.", risk.Id, actor);
    }

    /// <summary>
    /// Records a review in the history and copies its status and residual scores onto the risk.
    /// Reviewer and note are required; a review that closes the risk dates the closure today
    /// unless a closed date is already set.
    /// </summary>
    public async Task AddReviewAsync(RiskReviewRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Reviewer) || string.IsNullOrWhiteSpace(request.ReviewNote))
            throw new InvalidOperationException(ReviewRequiredMessage);
        await using var db = await dbFactory.CreateDbContextAsync();
        var risk = await db.ProjectRisks.FirstOrDefaultAsync(r => r.Id == request.ProjectRiskId) ?? throw new InvalidOperationException(NotFoundMessage);
        var review = new ProjectRiskReviewHistory
        {
            ProjectRiskId = risk.Id,
            ProjectId = risk.ProjectId,
            ReviewedAtUtc = DateTime.UtcNow,
            ReviewedBy = request.Reviewer.Trim(),
            Status = request.Status,
            ResidualProbability = request.ResidualProbability,
            ResidualImpact = request.ResidualImpact,
            ReviewNote = request.ReviewNote.Trim()
        };
        (risk.Status, risk.ResidualProbability, risk.ResidualImpact, risk.UpdatedAtUtc) = (request.Status, request.ResidualProbability, request.ResidualImpact, DateTime.UtcNow);
        if (risk.Status == RiskStatus.Closed)
            risk.ClosedDate ??= Today;
        EntityValidator.Validate(review);
        EntityValidator.Validate(risk);
        db.ProjectRiskReviewHistories.Add(review);
        await db.SaveChangesAsync();
        await AuditAsync("RiskReviewed", $"{risk.RiskNumber} reviewed: {risk.Status}, residual {risk.ResidualScore}.", risk.Id, review.ReviewedBy);
    }

    private static Task<bool> NumberTakenAsync(FacadePmDbContext db, ProjectRisk risk) =>
        db.ProjectRisks.AnyAsync(r => r.Id != risk.Id && r.ProjectId == risk.ProjectId && r.RiskNumber == risk.RiskNumber);

    private async Task ThrowNumberClashAsync(ProjectRisk risk)
    {
        risk.RiskNumber = await GetNextRiskNumberAsync(risk.ProjectId);
        throw new InvalidOperationException(NumberClashMessage);
    }

    private Task AuditAsync(string eventType, string summary, int id, string actor) =>
        audit.RecordAsync(new AuditEventRequest(eventType, "Risk", summary, id, UserName: actor));
}
