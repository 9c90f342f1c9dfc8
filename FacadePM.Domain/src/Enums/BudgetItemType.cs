/*
 * Cost categories for budget items; Labour is zero and so is the default value.
 */
namespace FacadePM.Domain.Enums;

public enum BudgetItemType
{
    Labour,
    Material,
    Equipment,
    Subcontractor,
    Preliminaries,
    Variation,
    Other
}
