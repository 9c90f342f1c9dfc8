/*
 * Resource categories; Labour is zero and so is the default.
 */
namespace FacadePM.Domain.Enums;

public enum ResourceType
{
    Labour,
    Equipment,
    Material,
    Subcontractor
}
