/*
 * Read-only view of the user manager service settings: timer options, status-to-situation code
 * mappings for user and device requests, the message broker topic for situations, minute-based
 * timeouts and expiries, and a notification date format.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UserManagerService.Config
{
    public interface IServiceConfig
    {
        TimerOptions TimeoutService { get; }
        List<UserRequestStatusSituation> UserRequestStatusSituations { get; }
        List<DeviceRequestStatusSituation> DeviceRequestStatusSituations { get; }
        string MessageBrokerTopicSendSituation { get; }
        int TimeoutRoleResponseInMinutes { get; }
        int TimeoutDeviceResponseInMinutes { get; }
        int ExpiresInXMinutes { get; }
        int DeviceExpiresInXMinutes { get; }
        string NotificationDateFormat { get;  }
    }
}
