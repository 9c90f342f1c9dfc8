/*
 * Statuses and item kinds for ITP and handover records; NotStarted and ItpHoldPoint are the zero,
 * default values.
 */
namespace FacadePM.Domain.Enums;

public enum ItpHandoverStatus
{
    NotStarted,
    InProgress,
    Submitted,
    Accepted,
    Rejected,
    NotRequired
}

public enum ItpHandoverItemType
{
    ItpHoldPoint,
    ItpWitnessPoint,
    ItpChecklist,
    HandoverDocument,
    AsBuiltRecord,
    WarrantyRecord,
    OperationMaintenanceManual,
    Other
}
