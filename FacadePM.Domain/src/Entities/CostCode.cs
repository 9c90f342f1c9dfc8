/*
 * Holds one commercial cost code with its name, optional description, active and archive flags,
 * and the budget lines that point at it through their CostCodeId.
 */
using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

/// <summary>
/// A commercial cost code. Codes are unique; the database enforces it.
/// </summary>
public class CostCode
{
    public int Id { get; set; }

    [Required]
    [StringLength(50)]
    public string Code { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(2000)]
    public string? Description { get; set; }

    /// <summary>
    /// New codes start active; this flag is kept apart from IsArchived.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public ICollection<BudgetItem> BudgetItems { get; set; } = new List<BudgetItem>();
}
