// Stand-in for the data models of Braroro.Elvovia.TC.Libs.DataModels (.Users, .Device, .Notifications) that
// UserManagerService builds and reads.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class Parameter
    {
        public Parameter()
        {
        }

        public Parameter(string key, object value)
        {
            this.Key = key;
            this.Value = value?.ToString();
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Users
{
    /// <summary>Status of a temporary request; the names of one group are one status.</summary>
    public enum TempRequestStatus
    {
        PENDING = 1,
        Pending = PENDING,
        PendingRequest = PENDING,
        TemporaryRequest = 2,
        Approved = TemporaryRequest,
        DECLINED = 3,
        Rejected = DECLINED,
        ExpiredWithoutAnswer = 4,
        RolesAvailable = ExpiredWithoutAnswer,
        DevicesAvailable = ExpiredWithoutAnswer,
        ExpiredWithoutAnswerByAdmin = 5,
        RejectionAlert = ExpiredWithoutAnswerByAdmin,
        ExpiresXMinutes = 6,
        TemporaryRolesAssigned = ExpiresXMinutes,
        TemporaryPermissionsAssigned = ExpiresXMinutes,
        Expired = 7,
        TemporaryRolesRemoved = Expired,
        TemporaryPermissionsRemoved = Expired,
        RecurringRequest = 8,
        Notification_SelfApply = 9,
        Notification_TmpRolesDecide = 10,
    }

    public class User
    {
        public int UserId { get; set; }

        public string Username { get; set; }
    }

    public class RequestRole
    {
        public int PermissionId { get; set; }

        public int AreaId { get; set; }
    }

    public class RequestUserTemporaryRoles
    {
        public int? RequestId { get; set; }

        public int? RequestingUserId { get; set; }

        public int? UserId { get; set; }

        public DateTime? RequestTimestamp { get; set; }

        public DateTime? ResponseTimestamp { get; set; }

        public DateTime? ExpirationTime { get; set; }

        public TempRequestStatus RequestStatusId { get; set; }

        /// <summary>The status whose situation the notification of this change takes.</summary>
        public TempRequestStatus SituationsStatus { get; set; }

        public string Note { get; set; }

        public List<RequestRole> Roles { get; set; }

        public RequestUserTemporaryRoles Copy()
        {
            var copy = (RequestUserTemporaryRoles)this.MemberwiseClone();
            copy.Roles = this.Roles?.ToList();
            return copy;
        }
    }

    /// <summary>One row of the role request list: one request and one of its roles.</summary>
    public class UserTempRoleRequest
    {
        public int? RequestId { get; set; }

        public int? RequestingUserId { get; set; }

        public int? TargetUserId { get; set; }

        public DateTime? RequestTimestamp { get; set; }

        public int? RequestStatusId { get; set; }

        public DateTime? ExpirationTime { get; set; }

        public int? TargetRoleId { get; set; }

        public int? TargetAreaId { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Device
{
    using Braroro.Elvovia.TC.Libs.DataModels.Users;

    public class RequestDeviceArea
    {
        public int ObjectTypeId { get; set; }

        public int DeviceId { get; set; }

        public int AreaId { get; set; }
    }

    public class RequestTemporaryDeviceArea
    {
        public int? RequestId { get; set; }

        public int? RequestingUserId { get; set; }

        public int? UserId { get; set; }

        public DateTime? RequestTimestamp { get; set; }

        public DateTime? ResponseTimestamp { get; set; }

        public DateTime? ExpirationTime { get; set; }

        public TempRequestStatus RequestStatusId { get; set; }

        /// <summary>The status whose situation the notification of this change takes.</summary>
        public TempRequestStatus SituationsStatus { get; set; }

        public string Note { get; set; }

        public bool IsTemporaryAssetAdmin { get; set; }

        public List<RequestDeviceArea> Devices { get; set; }

        public RequestTemporaryDeviceArea Copy()
        {
            var copy = (RequestTemporaryDeviceArea)this.MemberwiseClone();
            copy.Devices = this.Devices?.ToList();
            return copy;
        }
    }

    /// <summary>One row of the device request list: one request and one of its devices.</summary>
    public class TempDeviceAreaRequest
    {
        public int? RequestId { get; set; }

        public int? RequestingUserId { get; set; }

        public DateTime? RequestTimestamp { get; set; }

        public int? RequestStatusId { get; set; }

        public DateTime? ExpirationTime { get; set; }

        public int? TargetObjectTypeId { get; set; }

        public int? TargetDeviceId { get; set; }

        public int? TargetAreaId { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class SenderType
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class Sender
    {
        public int Id { get; set; }

        public string Description { get; set; }

        public SenderType Type { get; set; }
    }

    public class SituationMessage
    {
        public Sender Sender { get; set; }

        public DateTime SituationTime { get; set; }

        public int TypeCode { get; set; }

        public int SubTypeCode { get; set; }

        public List<Parameter> Parameters { get; set; }

        public List<int> UsersId { get; set; }

        public List<int> AreasId { get; set; }
    }

    public class SituationCollection
    {
        public SituationCollection()
        {
        }

        public SituationCollection(IEnumerable<SituationMessage> situations) => this.Situations = situations.ToList();

        public List<SituationMessage> Situations { get; set; }
    }
}
