/*
 * Builds situation messages from a situation type and subtype code plus a temporary role request
 * or device-area request, with an optional recipient id.
 */
using Braroro.Elvovia.TC.Libs.DataModels.Device;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels.Users;

namespace Braroro.Elvovia.TC.UserManagerService
{
    public interface ISituationMessageFactory
    {
        SituationMessage BuildSituationMessage(int situationTypeCode, int situationSubTypeCode, RequestUserTemporaryRoles request, int? recipient);
        /// <summary>
        /// Only this device overload defaults recipient to null; callers of the role overload must
        /// pass it explicitly, even when it is null.
        /// </summary>
        SituationMessage BuildSituationMessage(int situationTypeCode, int situationSubTypeCode, RequestTemporaryDeviceArea request, int? recipient = null);
    }
}
