/*
 * Turns an accepted response into a temporary-role or temporary-device-area request record. Each
 * record is stamped with the local time and has both status fields set to TemporaryRequest.
 */
namespace Braroro.Elvovia.TC.UserManagerService.DataModel
{
    using System;
    using Braroro.Elvovia.TC.Libs.DataModels.Device;
    using Braroro.Elvovia.TC.Libs.DataModels.Users;

    public class AcceptedCmd : ResponseCmd
    {
        /// <summary>
        /// Of the response's own fields, only RequestId is carried over into the role request.
        /// </summary>
        public RequestUserTemporaryRoles GetRequestUserRoleFromCmd() =>
            new ()
            {
                RequestId = this.RequestId,
                ResponseTimestamp = DateTime.Now,
                RequestStatusId = TempRequestStatus.TemporaryRequest,
                SituationsStatus = TempRequestStatus.TemporaryRequest,
            };

        /// <summary>
        /// Carries over both RequestId and UserId from the response.
        /// </summary>
        public RequestTemporaryDeviceArea GetRequestDeviceAreaFromCmd() =>
           new ()
           {
               RequestId = this.RequestId,
               UserId = this.UserId,
               ResponseTimestamp = DateTime.Now,
               RequestStatusId = TempRequestStatus.TemporaryRequest,
               SituationsStatus = TempRequestStatus.TemporaryRequest,
           };
    }
}
