namespace FacadePM.Domain.Enums;

/// <summary>
/// Identity axis. Independent of capability
/// (plannable / actuals / capacity / cost / competency). A ResourceKind
/// never implies a capability and does not by itself grant scheduling-
/// payload visibility.
/// </summary>
public enum ResourceKind
{
    /// <summary>
    /// Generic is the default value 0.
    /// </summary>
    Generic,
    Person,
    Role,
    Crew,
    EquipmentAsset,
    Material,
    Subcontractor
}
