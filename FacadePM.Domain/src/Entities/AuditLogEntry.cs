using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

/// <summary>
/// One audited event: an entity change (EntityType, EntityId, ChangesJson) or an application event
/// (EntityType holds its category, Action its event type, Summary the text), with the acting user.
/// </summary>
public class AuditLogEntry
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string EntityType { get; set; } = string.Empty;

    public int? EntityId { get; set; }

    [Required]
    [StringLength(100)]
    public string Action { get; set; } = string.Empty;

    [StringLength(2000)]
    public string? Summary { get; set; }

    public string? ChangesJson { get; set; }

    public int? UserId { get; set; }

    [StringLength(200)]
    public string? UserName { get; set; }

    public DateTime ChangedAtUtc { get; set; }
}
