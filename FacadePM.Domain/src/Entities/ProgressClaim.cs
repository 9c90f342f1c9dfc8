/*
 * Models a payment claim for a project period, holding gross, retention, tax, net, certified and
 * paid amounts and the claim lines behind them. RecalculateAmounts rebuilds gross and net from the
 * lines, and CalculateOutstandingAmount reports what is certified but not yet paid.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Numerics;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

public class ProgressClaim : IValidatableObject
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select a project.")]
    public int ProjectId { get; set; }

    [Required]
    [StringLength(50)]
    public string ClaimNumber { get; set; } = string.Empty;

    public DateOnly ClaimPeriodStart { get; set; }

    public DateOnly ClaimPeriodEnd { get; set; }

    public DateOnly ClaimDate { get; set; }

    public DateOnly? DueDate { get; set; }

    public ClaimStatus Status { get; set; }

    public decimal GrossClaimAmount { get; set; }

    public decimal RetentionAmount { get; set; }

    public decimal TaxAmount { get; set; }

    public decimal NetClaimAmount { get; set; }

    public decimal CertifiedAmount { get; set; }

    public decimal PaidAmount { get; set; }

    [StringLength(2000)]
    public string? Notes { get; set; }

    public bool IsArchived { get; set; }

    public DateTime? ArchivedAt { get; set; }

    public Project? Project { get; set; }
    public ICollection<ProgressClaimLine> Lines { get; set; } = new List<ProgressClaimLine>();

    /// <summary>
    /// Retention is subtracted and tax added: gross 10,000, retention 500 and tax 950 give net
    /// 10,450.
    /// </summary>
    public decimal CalculateNetClaimAmount()
    {
        return (GrossClaimAmount - RetentionAmount + TaxAmount);
    }

    public decimal CalculateOutstandingAmount()
    {
        // Overpayment floors at 0: certified 8,000 and paid 9,000 give 0, not -1,000.
        return CertifiedAmount - PaidAmount < 0 ? 0m : CertifiedAmount - PaidAmount;
    }

    /// <summary>
    /// Sums each line's stored CurrentClaimAmount, so lines need their own RecalculateAmounts
    /// first; no lines give gross 0, and retention and tax are left unchanged.
    /// </summary>
    public void RecalculateAmounts()
    {
        GrossClaimAmount = Lines.Sum(line => line.CurrentClaimAmount);
        NetClaimAmount = CalculateNetClaimAmount();
    }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Equal start and end dates pass.
        if (ClaimPeriodEnd < ClaimPeriodStart)
        {
            yield return new ValidationResult(
                "Claim period end must be on or after the start date.",
                new[] { nameof(ClaimPeriodEnd) });
        }
    }
}
