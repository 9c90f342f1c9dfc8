/*
 * Adds equipment-specific details to a resource: identifiers, capacity and reach text, service and
 * inspection dates, and operational status. The due checks compare the next dates against a date
 * the caller supplies, and Validate keeps each next date on or after its matching last date.
 */
using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ResourceEquipmentProfile : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a resource.")]
    public int ResourceId { get; set; }

    [StringLength(80)]
    public string? AssetNumber { get; set; }

    [StringLength(150)]
    public string? MakeModel { get; set; }

    [StringLength(120)]
    public string? SerialNumber { get; set; }

    [StringLength(120)]
    public string? CapacityOrSwl { get; set; }

    [StringLength(120)]
    public string? Reach { get; set; }

    public DateOnly? LastServiceDate { get; set; }
    public DateOnly? NextServiceDate { get; set; }
    public DateOnly? LastInspectionDate { get; set; }
    public DateOnly? NextInspectionDate { get; set; }
    public ResourceEquipmentOperationalStatus OperationalStatus { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    public Resource? Resource { get; set; }

    /// <summary>
    /// True for exactly two statuses, OutOfService and Retired; every other status counts as in
    /// service.
    /// </summary>
    public bool IsOutOfService =>
        OperationalStatus is ResourceEquipmentOperationalStatus.OutOfService
        or ResourceEquipmentOperationalStatus.Retired;

    /// <summary>
    /// Inclusive: a service due on asOf, or any earlier date, counts as due; without a next service
    /// date it is never due.
    /// </summary>
    public bool ServiceDue(DateOnly asOf)
    {
        return NextServiceDate is { } due && due <= asOf;
    }

    /// <summary>
    /// Same rule as ServiceDue, using the next inspection date.
    /// </summary>
    public bool InspectionDue(DateOnly asOf)
    {
        return NextInspectionDate is { } due && due <= asOf;
    }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Checked only when both dates are present, so a profile with just one of them passes.
        if (LastServiceDate is { } last && NextServiceDate is { } next && next < last)
        {
            yield return new ValidationResult(
                "Next service date must be on or after last service date.",
                [nameof(NextServiceDate)]);
        }

        // The inspection pair follows the same rule independently, so both failures can be
        // reported together.
        if (LastInspectionDate is { } lastInspection
            && NextInspectionDate is { } nextInspection
            && nextInspection < lastInspection)
        {
            yield return new ValidationResult(
                "Next inspection date must be on or after last inspection date.",
                [nameof(NextInspectionDate)]);
        }
    }
}
