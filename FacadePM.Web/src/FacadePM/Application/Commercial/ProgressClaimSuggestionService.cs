using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Commercial;

/// <summary>
/// A claim line proposed from one activity's progress. Previous is what other live claims of the
/// project already hold for the same activity and budget item.
/// </summary>
public sealed record ProgressClaimLineSuggestion(
    int? FacadeActivityId,
    int? BudgetItemId,
    string Description,
    string UnitOfMeasure,
    decimal PreviousClaimedQuantity,
    decimal CurrentClaimableQuantity,
    decimal Rate,
    decimal CurrentClaimAmount,
    string? WarningMessage);

/// <summary>
/// Suggests claim lines for a draft claim from activity progress and adds them to the claim.
/// </summary>
public sealed class ProgressClaimSuggestionService(IDbContextFactory<FacadePmDbContext> dbFactory)
{
    /// <summary>
    /// One suggestion per non-archived activity of the claim's project whose progress quantity
    /// exceeds what other live (not archived, Rejected or Void) claims hold for the same activity
    /// and budget item. Pairs already on this claim are left out. Empty for a missing or
    /// non-draft claim.
    /// </summary>
    public async Task<IReadOnlyList<ProgressClaimLineSuggestion>> GetSuggestionsAsync(int progressClaimId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var claim = await db.ProgressClaims.AsNoTracking().Include(c => c.Lines)
            .FirstOrDefaultAsync(c => c.Id == progressClaimId);
        if (claim is null || claim.Status != ClaimStatus.Draft)
            return [];

        var onThisClaim = claim.Lines.Select(l => (l.FacadeActivityId, l.BudgetItemId)).ToHashSet();
        var otherLines = await db.ProgressClaimLines.AsNoTracking()
            .Where(l => l.ProgressClaimId != progressClaimId && l.ProgressClaim!.ProjectId == claim.ProjectId
                && !l.ProgressClaim.IsArchived && l.ProgressClaim.Status != ClaimStatus.Rejected && l.ProgressClaim.Status != ClaimStatus.Void)
            .Select(l => new { l.FacadeActivityId, l.BudgetItemId, l.CurrentClaimedQuantity })
            .ToListAsync();
        var previous = otherLines.GroupBy(l => (l.FacadeActivityId, l.BudgetItemId))
            .ToDictionary(g => g.Key, g => g.Sum(l => l.CurrentClaimedQuantity));
        var activities = await db.FacadeActivities.AsNoTracking().Include(a => a.BudgetItem)
            .Where(a => a.ProjectId == claim.ProjectId && !a.IsArchived)
            .OrderBy(a => a.ActivityCode)
            .ToListAsync();

        var suggestions = new List<ProgressClaimLineSuggestion>();
        foreach (var activity in activities)
        {
            var budget = activity.BudgetItem is { IsArchived: false } b && b.ProjectId == claim.ProjectId ? b : null;
            var pair = ((int?)activity.Id, budget?.Id);
            if (onThisClaim.Contains(pair))
                continue;
            var previousQuantity = previous.GetValueOrDefault(pair);
            var claimable = decimal.Max(ClaimableProgress.ProgressQuantity(activity) - previousQuantity, 0m);
            if (claimable <= 0)
                continue;
            var rate = ClaimableProgress.Rate(budget);
            var warnings = new List<string>();
            if (budget is null)
                warnings.Add("No budget item is linked to this activity.");
            else
            {
                if (rate <= 0)
                    warnings.Add("The budget item has no rate.");
                if (!string.Equals(activity.UnitOfMeasure, budget.UnitOfMeasure, StringComparison.OrdinalIgnoreCase))
                    warnings.Add($"Activity unit {activity.UnitOfMeasure} differs from budget unit {budget.UnitOfMeasure}.");
                if (budget.OriginalQuantity > 0 && previousQuantity + claimable > budget.OriginalQuantity)
                    warnings.Add("The claimed quantity exceeds the budget quantity.");
            }

            suggestions.Add(new ProgressClaimLineSuggestion(
                activity.Id, budget?.Id, Truncate($"{activity.ActivityCode} - {activity.Name}", 300),
                Truncate(budget?.UnitOfMeasure ?? activity.UnitOfMeasure, 50),
                previousQuantity, claimable, rate, claimable * rate,
                warnings.Count == 0 ? null : string.Join(" ", warnings)));
        }

        return suggestions;
    }

    /// <summary>
    /// Adds the current suggestion for the same activity and budget item as a line, then
    /// recalculates the line and the claim and saves both. Quantities and rate are worked out
    /// again, so a stale suggestion cannot add more than is claimable. Throws
    /// InvalidOperationException when the claim is missing or not a draft, or when the pair has
    /// nothing left to claim (already on the claim, outside the project, or fully claimed).
    /// </summary>
    public async Task AddSuggestionAsync(int progressClaimId, ProgressClaimLineSuggestion suggestion)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var claim = await db.ProgressClaims.Include(c => c.Lines).FirstOrDefaultAsync(c => c.Id == progressClaimId)
            ?? throw new InvalidOperationException("Progress claim not found.");
        if (claim.Status != ClaimStatus.Draft)
            throw new InvalidOperationException("Suggested lines can only be added to draft claims.");

        var current = (await GetSuggestionsAsync(progressClaimId)).FirstOrDefault(s =>
                s.FacadeActivityId == suggestion.FacadeActivityId && s.BudgetItemId == suggestion.BudgetItemId)
            ?? throw new InvalidOperationException("This suggestion is no longer available. Recalculate suggestions.");

        var line = new ProgressClaimLine
        {
            ProgressClaimId = claim.Id,
            FacadeActivityId = current.FacadeActivityId,
            BudgetItemId = current.BudgetItemId,
            Description = current.Description,
            UnitOfMeasure = current.UnitOfMeasure,
            PreviousClaimedQuantity = current.PreviousClaimedQuantity,
            CurrentClaimedQuantity = current.CurrentClaimableQuantity,
            Rate = current.Rate,
            Notes = current.WarningMessage
        };
        line.RecalculateAmounts();
        claim.Lines.Add(line);
        claim.RecalculateAmounts();
        await db.SaveChangesAsync();
    }

    private static string Truncate(string text, int length) => text.Length <= length ? text : text[..length];
}
