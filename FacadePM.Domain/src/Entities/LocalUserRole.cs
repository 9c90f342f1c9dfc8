using FacadePM.Domain.Enums;

namespace FacadePM.Domain.Entities;

/// <summary>
/// One role held by a local user.
/// </summary>
public class LocalUserRole
{
    public int Id { get; set; }

    public int LocalUserId { get; set; }

    public ApplicationRole Role { get; set; }

    public LocalUser? LocalUser { get; set; }
}
