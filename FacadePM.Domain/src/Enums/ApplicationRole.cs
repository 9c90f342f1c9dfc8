/*
 * User roles are numbered from 1, so the default value 0 matches no named role.
 */
namespace FacadePM.Domain.Enums;

public enum ApplicationRole
{
    Administrator = 1,
    ProjectManager = 2,
    CommercialManager = 3,
    Viewer = 4
}
