using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// A forecast cash movement of a project over one period. A null Source is a manual entry.
/// </summary>
public class CashFlowForecast
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    public CashFlowType CashFlowType { get; set; }

    public DateOnly ForecastDate { get; set; }
    public DateOnly PeriodStart { get; set; }
    public DateOnly PeriodEnd { get; set; }

    public decimal ForecastAmount { get; set; }
    public decimal ActualAmount { get; set; }

    [Required]
    [StringLength(200)]
    public string Description { get; set; } = "Forecast item";

    [StringLength(100)]
    public string? Source { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public Project? Project { get; set; }
}
