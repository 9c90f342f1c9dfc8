/*
 * Project lifecycle states; Planned is zero and so is the default value.
 */
namespace FacadePM.Domain.Enums;

public enum ProjectStatus
{
    Planned,
    Active,
    OnHold,
    Complete,
    Cancelled
}
