using FacadePM.Domain.Enums;

namespace FacadePM.Application.Auth;

public static class LocalAuthDefaults
{
    /// <summary>The account seeded on a new installation; first use sets its password.</summary>
    public const string DevelopmentAdminUserName = "admin";

    public const string DevelopmentAdminDisplayName = "Administrator";

    /// <summary>Every role in enum order, as the users page lists them.</summary>
    public static IReadOnlyList<ApplicationRole> AllRoles { get; } = Enum.GetValues<ApplicationRole>();
}
