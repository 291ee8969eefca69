/*
 * Turns a rejection response into the shared role or device-area request model, marking both
 * request status and situation status DECLINED and stamping the response with local time from
 * DateTime.Now.
 */
using System;
using Braroro.Elvovia.TC.Libs.DataModels.Users;
using Braroro.Elvovia.TC.Libs.DataModels.Device;

namespace Braroro.Elvovia.TC.UserManagerService.DataModel
{
    public class RejectedCmd : ResponseCmd
    {
        /// <summary>
        /// Copies only RequestId from the response, so UserId in the result stays at its default.
        /// </summary>
        public RequestUserTemporaryRoles GetRequestUserRoleFromCmd()
        {
            return new RequestUserTemporaryRoles
            {
                RequestId = RequestId,
                ResponseTimestamp = DateTime.Now,
                RequestStatusId = TempRequestStatus.DECLINED,
                SituationsStatus = TempRequestStatus.DECLINED
            };
        }

        /// <summary>
        /// Same as the role variant except that UserId is carried over as well.
        /// </summary>
        public RequestTemporaryDeviceArea GetRequestDeviceAreaFromCmd()
        {
            return new RequestTemporaryDeviceArea
            {
                RequestId = RequestId,
                UserId = UserId,
                ResponseTimestamp = DateTime.Now,
                RequestStatusId = TempRequestStatus.DECLINED,
                SituationsStatus = TempRequestStatus.DECLINED,
            };
        }
    }
}
