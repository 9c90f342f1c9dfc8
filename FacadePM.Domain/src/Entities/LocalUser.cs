using System.ComponentModel.DataAnnotations;
using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// A user who signs in locally. Only a one-way hash of the password is stored.
/// </summary>
public class LocalUser
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string UserName { get; set; } = string.Empty;

    [Required]
    [StringLength(200)]
    public string DisplayName { get; set; } = string.Empty;

    [Required]
    public string PasswordHash { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public bool MustChangePassword { get; set; }

    public DateTime? PasswordChangedAt { get; set; }

    public DateTime? LastLoginAt { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public ICollection<LocalUserRole> Roles { get; set; } = new List<LocalUserRole>();
}
