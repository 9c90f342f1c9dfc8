/*
 * Equipment operating states and competency verification states; Available and Unverified are the
 * zero defaults.
 */
namespace FacadePM.Domain.Enums;

public enum ResourceEquipmentOperationalStatus
{
    Available,
    OutOfService,
    UnderMaintenance,
    Retired
}

public enum ResourceCompetencyVerificationState
{
    Unverified,
    Verified,
    Rejected,
    Expired
}
