using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

/// <summary>
/// A building of a project; elevations hang under it. Archived buildings keep their elevations.
/// </summary>
public class Building
{
    public int Id { get; set; }

    /// <summary>
    /// The range check rejects 0, so an unselected project fails validation with the message shown.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public Project? Project { get; set; }
    public ICollection<Elevation> Elevations { get; set; } = new List<Elevation>();
}
