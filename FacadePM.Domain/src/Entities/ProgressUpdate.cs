/*
 * Records one dated progress report for an activity: quantity and percent reached, labour and
 * equipment used, who created it and comments; unlike most entities here it carries no validation
 * attributes.
 */
namespace FacadePM.Domain.Entities;

public class ProgressUpdate
{
    public int Id { get; set; }

    public int FacadeActivityId { get; set; }

    public DateOnly UpdateDate { get; set; }

    public decimal ActualQuantity { get; set; }

    public decimal PercentComplete { get; set; }

    public string CreatedBy { get; set; } = string.Empty;

    public decimal LabourUsed { get; set; }

    public decimal EquipmentUsed { get; set; }

    public string? Comments { get; set; }

    public FacadeActivity? FacadeActivity { get; set; }
}
