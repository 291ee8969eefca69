/*
 * Maps a temporary request status to a situation type and subtype code; instances fill the device
 * entries list of the service configuration.
 */
using Braroro.Elvovia.TC.Libs.DataModels.Users;
using System;

namespace Braroro.Elvovia.TC.Omnia.UserManagerService.Config
{
    public class DeviceRequestStatusSituation
    {
        public TempRequestStatus Status { get; set; }
        public int TypeCode { get; set; }
        public int SubTypeCode { get; set; }
    }
}
