/*
 * Describes one named side of a building, with its orientation, an optional description and an
 * archive flag, and owns the zones that belong to it.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

public class Elevation
{
    public int Id { get; set; }

    /// <summary>
    /// A BuildingId of 0 fails this range check with the select-a-building message.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a building.")]
    public int BuildingId { get; set; }

    [Required]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [StringLength(50)]
    public string Orientation { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public Building? Building { get; set; }
    public ICollection<Zone> Zones { get; set; } = new List<Zone>();
}
