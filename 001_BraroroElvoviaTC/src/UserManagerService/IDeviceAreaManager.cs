/*
 * Handles the request, accept and reject steps for temporary device assignment, each reporting its
 * outcome as a bool.
 */
using Braroro.Elvovia.TC.UserManagerService.DataModel;

namespace Braroro.Elvovia.TC.UserManagerService
{
    public interface IDeviceAreaManager
    {
        bool RequestAssignDevice(RequestCmd cmd);
        bool AcceptAssignedDevice(AcceptedCmd cmd);
        bool RejectAssignedDevice(RejectedCmd cmd);
    }
}
