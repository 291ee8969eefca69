/*
 * Carries an incoming request for temporary roles or temporary device-area access and converts it
 * into the shared Libs request models. The constructor stamps local time and PENDING status, which
 * callers may overwrite before converting. GetRequestUserRoleFromCmd reads Roles and
 * GetRequestDeviceAreaFromCmd reads Device; each copies the common fields and chooses its own
 * situation status.
 */
using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.DataModels.Users;
using Braroro.Elvovia.TC.Libs.DataModels.Device;

namespace Braroro.Elvovia.TC.UserManagerService.DataModel
{
    public class RequestCmd
    {
        /// <summary>
        /// Defaults use DateTime.Now, so the request timestamp is local server time, not UTC.
        /// </summary>
        public RequestCmd()
        {
            RequestTimestamp = DateTime.Now;
            RequestStatusId = TempRequestStatus.PENDING;
        }
        public int RequestingUserId { get; set; }
        public int UserId { get; set; }
        public DateTime? RequestTimestamp { get; set; }
        public DateTime? ExpirationTime { get; set; }
        public TempRequestStatus RequestStatusId { get; set; }
        public string Note { get; set; }
        public bool IsTemporaryAssetAdmin { get; set; }
        public List<RequestRole> Roles { get; set; }
        public List<RequestDevice> Device { get; set; }

        /// <summary>
        /// Roles must not be null, since foreach over a null list throws NullReferenceException.
        /// Each entry is copied into a new Libs RequestRole, so later changes to the command's list
        /// do not reach the result.
        /// </summary>
        public RequestUserTemporaryRoles GetRequestUserRoleFromCmd()
        {
            var tempRoles = new List<Libs.DataModels.Users.RequestRole>();
            foreach (var role in Roles)
            {
                tempRoles.Add(new Libs.DataModels.Users.RequestRole { AreaId = role.AreaId, PermissionId = role.PermissionId });
            }
            // SituationsStatus depends on who asked: RequestingUserId 7 with UserId 7 gives
            // Notification_SelfApply, while 7 with UserId 9 gives Notification_TmpRolesDecide.
            return new RequestUserTemporaryRoles
            {
                RequestingUserId = RequestingUserId,
                UserId = UserId,
                RequestTimestamp = RequestTimestamp,
                ExpirationTime = ExpirationTime,
                RequestStatusId = RequestStatusId,
                Note = Note,
                Roles = tempRoles,
                SituationsStatus = RequestingUserId == UserId ? TempRequestStatus.Notification_SelfApply : TempRequestStatus.Notification_TmpRolesDecide
            };
        }
        /// <summary>
        /// Device must not be null for the same reason as Roles. Unlike the role conversion,
        /// SituationsStatus here is always PENDING whoever made the request, and
        /// IsTemporaryAssetAdmin is copied across.
        /// </summary>
        public RequestTemporaryDeviceArea GetRequestDeviceAreaFromCmd()
        {
            var tempDevices = new List<RequestDeviceArea>();
            foreach (var device in Device)
            {
                tempDevices.Add(new RequestDeviceArea { AreaId = device.AreaId, ObjectTypeId = device.ObjectTypeId, DeviceId = device.DeviceId });
            }
            return new RequestTemporaryDeviceArea
            {
                RequestingUserId = RequestingUserId,
                UserId = UserId,
                RequestTimestamp = RequestTimestamp,
                ExpirationTime = ExpirationTime,
                RequestStatusId = RequestStatusId,
                Note = Note,
                IsTemporaryAssetAdmin = IsTemporaryAssetAdmin,
                Devices = tempDevices,
                SituationsStatus = TempRequestStatus.PENDING
            };
        }
    }

    public class RequestRole
    {
        public int PermissionId { get; set; }
        public int AreaId { get; set; }
    }

    public class RequestDevice
    {
        public int ObjectTypeId { get; set; }
        public int DeviceId { get; set; }
        public int AreaId { get; set; }
    }
}
