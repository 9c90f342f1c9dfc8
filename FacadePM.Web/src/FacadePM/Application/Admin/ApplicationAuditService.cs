using FacadePM.Domain.Entities;
using FacadePM.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace FacadePM.Application.Admin;

/// <summary>
/// One application event to audit. Category is stored as the entry's EntityType and EventType as
/// its Action; EntityId and ChangesJson are optional.
/// </summary>
public sealed record AuditEventRequest(
    string EventType,
    string Category,
    string Summary,
    int? EntityId = null,
    string? ChangesJson = null,
    int? UserId = null,
    string? UserName = null);

/// <summary>
/// Writes application events into the audit log (AuditLogEntries) and reads them back.
/// </summary>
public sealed class ApplicationAuditService(IDbContextFactory<FacadePmDbContext> contextFactory)
{
    public async Task RecordAsync(AuditEventRequest request, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        context.AuditLogEntries.Add(new AuditLogEntry
        {
            EntityType = Truncate(request.Category, 100),
            Action = Truncate(request.EventType, 100),
            Summary = Truncate(request.Summary, 2000),
            EntityId = request.EntityId,
            ChangesJson = request.ChangesJson,
            UserId = request.UserId,
            UserName = request.UserName is null ? null : Truncate(request.UserName, 200),
            ChangedAtUtc = DateTime.UtcNow
        });
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The newest entries first (ties broken by id), at most <paramref name="count"/>.
    /// </summary>
    public async Task<IReadOnlyList<AuditLogEntry>> ListRecentAsync(int count, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await context.AuditLogEntries.AsNoTracking()
            .OrderByDescending(entry => entry.ChangedAtUtc).ThenByDescending(entry => entry.Id)
            .Take(count)
            .ToListAsync(cancellationToken);
    }

    private static string Truncate(string value, int length) => value.Length <= length ? value : value[..length];
}
