/*
 * One row of a reversal: it links the reversal header to the apply audit row being undone and
 * keeps the values to restore, a snapshot of the values just before reversal, a success flag and a
 * message.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceLevellingReversalAuditRow
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ResourceLevellingReversalAuditId { get; set; }

    [Range(1, int.MaxValue)]
    public int ResourceLevellingApplyAuditRowId { get; set; }

    public ResourceLevellingActionType ActionType { get; set; }

    [StringLength(4000)]
    public string RestoreValues { get; set; } = string.Empty;

    [StringLength(4000)]
    public string BeforeReversalValues { get; set; } = string.Empty;

    /// <summary>
    /// Reversed records whether this row's undo took effect.
    /// </summary>
    public bool Reversed { get; set; }

    [StringLength(1000)]
    public string ResultMessage { get; set; } = string.Empty;

    public ResourceLevellingReversalAudit? ResourceLevellingReversalAudit { get; set; }
    public ResourceLevellingApplyAuditRow? ResourceLevellingApplyAuditRow { get; set; }
}
