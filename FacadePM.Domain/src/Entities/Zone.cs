/*
 * Defines a named area of an elevation, bounded by a level range and a gridline range, with an
 * archive flag and the facade activities placed in it.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class Zone
{
    public int Id { get; set; }
    [Required, StringLength(150)] public string Name { get; set; } = string.Empty;
    [Range(1, int.MaxValue, ErrorMessage = "Select an elevation.")] public int ElevationId { get; set; }
    /// <summary>
    /// The From and To bounds are free text, and nothing here checks their order.
    /// </summary>
    [Required, StringLength(50)] public string LevelFrom { get; set; } = string.Empty;
    [Required, StringLength(50)] public string LevelTo { get; set; } = string.Empty;
    [Required, StringLength(50)] public string GridlineFrom { get; set; } = string.Empty;
    [Required, StringLength(50)] public string GridlineTo { get; set; } = string.Empty;
    [StringLength(1000)] public string? Description { get; set; }
    public bool IsArchived { get; set; } = false;
    public DateTime? ArchivedAt { get; set; }
    public Elevation? Elevation { get; set; }
    public ICollection<FacadeActivity> Activities { get; set; } = new List<FacadeActivity>();
}
