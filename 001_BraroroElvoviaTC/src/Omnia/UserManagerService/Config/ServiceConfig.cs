/*
 * Settable implementation of IServiceConfig, tagged with the section name "ServiceConfig" so its
 * properties can be filled from configuration, while consumers that take the interface see them
 * read-only.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UserManagerService.Config
{
    [ConfigSection("ServiceConfig")]
    public class ServiceConfig : IServiceConfig
    {
        public TimerOptions TimeoutService { get; set; }
        public List<UserRequestStatusSituation> UserRequestStatusSituations { get; set; }
        public List<DeviceRequestStatusSituation> DeviceRequestStatusSituations { get; set; }
        public String MessageBrokerTopicSendSituation { get; set; }
        public int TimeoutRoleResponseInMinutes { get; set; }
        public int TimeoutDeviceResponseInMinutes { get; set; }
        public int ExpiresInXMinutes { get; set; }
        public int DeviceExpiresInXMinutes { get; set; }
        public String NotificationDateFormat { get; set; }
    }
}
