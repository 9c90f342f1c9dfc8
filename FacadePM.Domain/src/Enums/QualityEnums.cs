/*
 * Inspection status and result, and defect status and severity, each numbered from zero; the zero
 * values are Planned, Pending, Open and Low.
 */
namespace FacadePM.Domain.Enums;

public enum QualityInspectionStatus
{
    Planned,
    InProgress,
    Completed,
    Cancelled
}

public enum QualityInspectionResult
{
    Pending,
    Passed,
    Failed,
    PassedWithComments
}

public enum QualityDefectStatus
{
    Open,
    InReview,
    RectificationRequired,
    Closed,
    Cancelled
}

public enum QualityDefectSeverity
{
    Low,
    Medium,
    High,
    Critical
}
