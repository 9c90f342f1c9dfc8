/*
 * Holds per-project earned-value settings: the default rule of credit, the current data date,
 * notes and created and updated UTC stamps.
 */
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class EvmProjectSettings
{
    public int Id { get; set; }

    [Range(1, int.MaxValue)]
    public int ProjectId { get; set; }

    public EvmRuleOfCredit DefaultRuleOfCredit { get; set; }

    /// <summary>
    /// Defaults to today's local date via DateTime.Today, unlike the UTC timestamps below.
    /// </summary>
    public DateOnly DataDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [StringLength(1000)]
    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public Project? Project { get; set; }
}
