/*
 * Kinds of activity work, numbered implicitly 0 to 9; Design is the default value.
 */
namespace FacadePM.Domain.Enums;

public enum ActivityType
{
    Design,
    Procurement,
    Fabrication,
    Delivery,
    Installation,
    Inspection,
    Other,
    Task,
    Milestone,
    Production
}
