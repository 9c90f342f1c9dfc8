/*
 * Enums for risks and safety observations. For risks they cover category, status, action status,
 * treatment strategy and exposure-date source. For safety observations they cover type, severity,
 * observation status and action status. Each is numbered from zero in declared order, so
 * SafetySeverity runs from Low 0 to Critical 3, and the first member of each enum is its default
 * value.
 */
namespace FacadePM.Domain.Enums;

public enum RiskCategory
{
    Schedule,
    Cost,
    Commercial,
    Design,
    Procurement,
    Resource,
    Quality,
    Safety,
    Environmental,
    DocumentControl,
    Stakeholder,
    Opportunity,
    Other
}

public enum RiskStatus
{
    Draft,
    Open,
    Monitoring,
    Escalated,
    Realised,
    Closed
}

public enum RiskActionStatus
{
    NotStarted,
    InProgress,
    Blocked,
    Completed,
    Cancelled
}

public enum RiskTreatmentStrategy
{
    Avoid,
    Reduce,
    Transfer,
    Accept,
    Exploit,
    Enhance,
    Share
}

public enum RiskExposureDateSource
{
    LinkedActivity,
    ManualOverride,
    OpenEnded
}

public enum SafetyObservationType
{
    UnsafeCondition,
    UnsafeAct,
    PositiveObservation,
    NearMiss,
    Environmental,
    Housekeeping,
    Other
}

public enum SafetySeverity
{
    Low,
    Medium,
    High,
    Critical
}

public enum SafetyObservationStatus
{
    Open,
    InReview,
    ActionRequired,
    Closed,
    Cancelled
}

public enum SafetyActionStatus
{
    Open,
    InProgress,
    Completed,
    Cancelled
}
