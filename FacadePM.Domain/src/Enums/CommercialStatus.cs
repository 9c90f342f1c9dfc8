/*
 * Commercial record states; Draft is zero and so is the default value.
 */
namespace FacadePM.Domain.Enums;

public enum CommercialStatus
{
    Draft,
    Approved,
    Superseded,
    Closed
}
