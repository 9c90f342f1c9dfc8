using System.ComponentModel.DataAnnotations;

namespace FacadePM.Domain.Entities;

/// <summary>
/// One application setting as a key and its text value; an empty value is allowed.
/// </summary>
public class ApplicationSetting
{
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public DateTime UpdatedAtUtc { get; set; }

    public int? UpdatedByUserId { get; set; }

    [StringLength(200)]
    public string? UpdatedByName { get; set; }
}
