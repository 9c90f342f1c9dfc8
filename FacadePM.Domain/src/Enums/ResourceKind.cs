namespace FacadePM.Domain.Enums;

/// <summary>
/// Identity axis (F0 contract §5.1). Independent of capability
/// (plannable / actuals / capacity / cost / competency). A ResourceKind
/// never implies a capability and does not by itself grant scheduling-
/// payload visibility (contract §4.2.C, UC-13).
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
