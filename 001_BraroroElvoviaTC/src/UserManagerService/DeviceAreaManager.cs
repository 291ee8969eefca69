/*
 * Stores device-area assignment requests, acceptances and rejections through the device agent and,
 * when the stored record gets an id, publishes a situation notification on the message broker.
 * Each public method converts its command to a RequestTemporaryDeviceArea and passes it to
 * ProcessRequestAssign, which inserts it, finds the type and subtype configured for its status and
 * sends one message. A temporary asset admin's request is accepted at once.
 */
namespace Braroro.Elvovia.TC.UserManagerService
{
    using System.Linq;
    using Braroro.Elvovia.Libs.Serialization;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Libs.DataLayer.Device;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Libs.DataModels.Device;
    using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
    using Braroro.Elvovia.TC.Libs.Messaging;
    using Braroro.Elvovia.TC.Omnia.UserManagerService.Config;
    using Braroro.Elvovia.TC.UserManagerService.DataModel;

    public class DeviceAreaManager : IDeviceAreaManager
    {
        private readonly IServiceConfig config;

        private readonly IMessageBroker messageBroker;

        private readonly IDeviceAgent deviceAgent;

        private readonly ISituationMessageFactory situationMessageFactory;

        private readonly IJsonSerializer jsonSerializer;

        public DeviceAreaManager(IMessageBroker messageBroker, IDeviceAgent deviceAgent, IServiceConfig config, ISituationMessageFactory situationMessageFactory, IJsonSerializer jsonSerializer)
        {
            this.messageBroker = messageBroker;
            this.deviceAgent = deviceAgent;
            this.config = config;
            this.situationMessageFactory = situationMessageFactory;
            this.jsonSerializer = jsonSerializer;
        }

        /// <summary>
        /// Returns true only when a request id was produced; for a temporary asset admin the result
        /// comes from the chained acceptance instead.
        /// </summary>
        public bool RequestAssignDevice(RequestCmd cmd)
        {
            int? requestId = this.ProcessRequestAssign(cmd.GetRequestDeviceAreaFromCmd());

            if (cmd.IsTemporaryAssetAdmin && requestId.HasValue)
            {
                // The acceptance carries only the new id, e.g. id 42 yields AcceptedCmd {
                // RequestId = 42 }, which causes a second insert and notification.
                return this.AcceptAssignedDevice(
                    new AcceptedCmd
                    {
                        RequestId = requestId.Value
                    });
            }

            return requestId.HasValue;
        }

        public bool AcceptAssignedDevice(AcceptedCmd cmd)
        {
            RequestTemporaryDeviceArea request = cmd.GetRequestDeviceAreaFromCmd();

            int? requestId = this.ProcessRequestAssign(request);

            return requestId.HasValue;
        }

        public bool RejectAssignedDevice(RejectedCmd cmd)
        {
            RequestTemporaryDeviceArea request = cmd.GetRequestDeviceAreaFromCmd();

            int? requestId = this.ProcessRequestAssign(request);

            return requestId.HasValue;
        }

        /// <summary>
        /// Returns the id assigned by the insert, or null when none was assigned; callers in this
        /// class never pass recipient, so it stays null.
        /// </summary>
        private int? ProcessRequestAssign(RequestTemporaryDeviceArea request, int? recipient = null)
        {
            RequestTemporaryDeviceArea requestRes = this.deviceAgent.InsertRequestTemporaryDeviceArea(request);

            Logger.Debug("Api - Insert request - " + this.jsonSerializer.Serialize(requestRes));

            if (requestRes.RequestId.HasValue)
            {
                // The status is read from the input request, not the inserted result, and the
                // first configured entry with that status wins.
                DeviceRequestStatusSituation deviceRequestStatusSituation = this.config.DeviceRequestStatusSituations.FirstOrDefault(x => x.Status == request.SituationsStatus);
                if (deviceRequestStatusSituation == null)
                {
                    Logger.Warn("Api - No situation configured for status " + request.SituationsStatus);
                    // With no configured situation the record stays stored and its id is still
                    // returned, so the caller reports success without any notification.
                    return requestRes.RequestId;
                }

                SituationMessage situationMessage = this.situationMessageFactory.BuildSituationMessage(deviceRequestStatusSituation.TypeCode, deviceRequestStatusSituation.SubTypeCode, requestRes, recipient);

                this.messageBroker.Send(this.config.MessageBrokerTopicSendSituation, new SituationCollection(new[] { situationMessage }));

                Logger.Debug("Api - Send Notification - " + this.jsonSerializer.Serialize(situationMessage));
            }

            return requestRes.RequestId;
        }
    }
}
