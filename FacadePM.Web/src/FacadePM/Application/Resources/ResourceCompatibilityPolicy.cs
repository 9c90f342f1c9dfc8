using FacadePM.Domain.Entities;
using FacadePM.Domain.Enums;

namespace FacadePM.Application.Resources;

/// <summary>
/// Which resource kinds may express a demand, and which named resources may fill one. A person
/// is always a named assignment, never a demand; a generic demand is filled by any kind of the
/// same type and unit.
/// </summary>
public static class ResourceCompatibilityPolicy
{
    /// <summary>
    /// Demand kinds for a resource type, e.g. Labour gives Generic, Role and Crew. Null gives every
    /// eligible demand kind.
    /// </summary>
    public static IReadOnlyList<ResourceKind> RequirementKindsFor(ResourceType? type) => type switch
    {
        ResourceType.Labour => [ResourceKind.Generic, ResourceKind.Role, ResourceKind.Crew],
        ResourceType.Equipment => [ResourceKind.Generic, ResourceKind.EquipmentAsset],
        ResourceType.Material => [ResourceKind.Generic, ResourceKind.Material],
        ResourceType.Subcontractor => [ResourceKind.Generic, ResourceKind.Subcontractor, ResourceKind.Crew],
        _ => [ResourceKind.Generic, ResourceKind.Role, ResourceKind.Crew, ResourceKind.EquipmentAsset, ResourceKind.Material, ResourceKind.Subcontractor]
    };

    /// <summary>Kinds of named resource that can fill a demand of the given kind.</summary>
    public static IReadOnlyList<ResourceKind> AssignmentKindsFor(ResourceKind demandKind) => demandKind switch
    {
        ResourceKind.Generic => Enum.GetValues<ResourceKind>(),
        ResourceKind.Role => [ResourceKind.Person, ResourceKind.Crew],
        ResourceKind.Subcontractor => [ResourceKind.Subcontractor, ResourceKind.Crew],
        _ => [demandKind]
    };

    /// <summary>
    /// A candidate fills a demand when it has the same type and unit of measure (ignoring case)
    /// and a kind allowed for the demand's kind.
    /// </summary>
    public static bool CanFill(Resource demand, Resource candidate) =>
        candidate.ResourceType == demand.ResourceType
        && string.Equals(candidate.UnitOfMeasure.Trim(), demand.UnitOfMeasure.Trim(), StringComparison.OrdinalIgnoreCase)
        && AssignmentKindsFor(demand.ResourceKind).Contains(candidate.ResourceKind);
}
