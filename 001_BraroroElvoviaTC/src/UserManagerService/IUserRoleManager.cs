/*
 * Handles the request, accept and reject steps for temporary role assignment, each reporting its
 * outcome as a bool.
 */
using Braroro.Elvovia.TC.UserManagerService.DataModel;

namespace Braroro.Elvovia.TC.UserManagerService
{
    public interface IUserRoleManager
    {
        bool RequestAssignRoles(RequestCmd cmd);
        bool AcceptAssignedRoles(AcceptedCmd cmd);
        bool RejectAssignedRoles(RejectedCmd cmd);
    }
}
