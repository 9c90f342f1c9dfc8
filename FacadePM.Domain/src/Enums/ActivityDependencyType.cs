/*
 * Lists the four precedence link kinds; their implicit values 0–3 follow the same order as
 * ActivityRelationshipType.
 */
namespace FacadePM.Domain.Enums;

public enum ActivityDependencyType
{
    FinishToStart,
    StartToStart,
    FinishToFinish,
    StartToFinish
}
