/*
 * On each timer tick, scans the temporary device-area requests, moves each one through its
 * time-based statuses and announces every change. Flat rows from the device agent are grouped into
 * one request per request-level key, each holding its list of devices. Three passes then pick out
 * pending requests past the answer timeout, granted requests nearing expiry, and requests whose
 * expiry has passed. Each pass inserts a new status record through the agent and gives the
 * returned record to ProcessUserRequest, which maps the status to a configured situation and
 * publishes it on the message broker.
 */
namespace Braroro.Elvovia.TC.UserManagerService.Service
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Braroro.Elvovia.Libs.Serialization;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
    using Braroro.Elvovia.TC.Libs.DataLayer.Device;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Libs.DataModels.Device;
    using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
    using Braroro.Elvovia.TC.Libs.DataModels.Users;
    using Braroro.Elvovia.TC.Libs.Messaging;
    using Braroro.Elvovia.TC.Omnia.UserManagerService.Config;

    internal class CheckDeviceAreaService : HostedServiceBase
    {
        /// <summary>
        /// Supplies the timer period, both minute thresholds, the mapping from status to situation
        /// and the outgoing topic.
        /// </summary>
        private readonly IServiceConfig config;

        private readonly IMessageBroker messageBroker;

        /// <summary>
        /// Supplies the request rows, stores each status change and deletes the device areas of
        /// expired requests.
        /// </summary>
        private readonly IDeviceAgent deviceAgent;

        private readonly ISituationMessageFactory situationMessageFactory;

        private readonly IJsonSerializer jsonSerializer;

        public CheckDeviceAreaService(IServiceConfig config, IMessageBroker messageBroker, IDeviceAgent deviceAgent, ISituationMessageFactory situationMessageFactory, IJsonSerializer jsonSerializer)
        {
            this.config = config;
            this.messageBroker = messageBroker;
            this.deviceAgent = deviceAgent;
            this.situationMessageFactory = situationMessageFactory;
            this.jsonSerializer = jsonSerializer;
        }

        /// <summary>
        /// Only arms the timer with TimeoutService and returns at once; the scanning itself runs in
        /// OnTimerElapsed.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            this.StartTimer(this.config.TimeoutService);
            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object? state)
        {
            // One instance is reused for every insert in all three passes. Each iteration
            // overwrites RequestId, ResponseTimestamp and RequestStatusId, and all other fields
            // stay at their defaults.
            var responseCmd = new RequestTemporaryDeviceArea();
            var timeout = this.config.TimeoutDeviceResponseInMinutes;
            var expiresInXMinutes = this.config.DeviceExpiresInXMinutes;

            // The agent returns one row per target device and area, and rows sharing request id,
            // requester, timestamp, status and expiry collapse into one request. For example,
            // three rows for request 12 with devices 4, 5 and 6 give one request with three
            // Devices. The !.Value reads throw InvalidOperationException on a null status or
            // target id. ToList fixes the set before the passes, so the inserts below cannot
            // change it.
            var requestList = this.deviceAgent.SelectTempDeviceAreaRequestList().
                              GroupBy(x => new { x.RequestId, x.RequestingUserId, x.RequestTimestamp, RequestStatusId = x.RequestStatusId!.Value, x.ExpirationTime }).
                              Select(group =>
                                  new RequestTemporaryDeviceArea()
                                  {
                                      RequestId = group.Key.RequestId,
                                      RequestingUserId = group.Key.RequestingUserId,
                                      RequestTimestamp = group.Key.RequestTimestamp,
                                      ExpirationTime = group.Key.ExpirationTime,
                                      RequestStatusId = (TempRequestStatus)group.First().RequestStatusId!.Value,
                                      Devices = group.Select(x =>
                                          new RequestDeviceArea()
                                          {
                                              ObjectTypeId = x.TargetObjectTypeId!.Value,
                                              DeviceId = x.TargetDeviceId!.Value,
                                              AreaId = x.TargetAreaId!.Value,
                                          }).
                                          ToList(),
                                  }).ToList();

            // requests with status "pending request" which the users has not responded within the timeout: change status to "request expired without answer"
            foreach (var item in requestList.Where(x => x.RequestStatusId == TempRequestStatus.PendingRequest &&
                                                                              (x.RequestTimestamp!.Value.AddMinutes(timeout) < DateTime.Now)))
            {
                // The three filters test disjoint statuses, so a grouped request is handled by at
                // most one pass per tick. With a 30-minute timeout, a pending request stamped
                // 10:00 qualifies only once the clock is strictly past 10:30.
                responseCmd.RequestId = item.RequestId;
                responseCmd.ResponseTimestamp = DateTime.Now;
                responseCmd.RequestStatusId = TempRequestStatus.ExpiredWithoutAnswer;
                // The record returned by the insert is the one that gets announced; its Devices
                // are filled from the grouped item so the message can list them.
                var request = this.deviceAgent.InsertRequestTemporaryDeviceArea(responseCmd);
                request.Devices = item.Devices;
                Logger.Debug("CheckDeviceAreaService - Insert timeout request - " + this.jsonSerializer.Serialize(responseCmd));
                // A notification is sent only when the stored record came back with an id.
                if (request.RequestId.HasValue)
                {
                    this.ProcessUserRequest(request);
                }
            }

            // requests with status "temporary request" or "recurring request" about to expire: send reminder and change status to "expires in X minutes"
            foreach (var item in requestList.Where(x => (x.RequestStatusId == TempRequestStatus.TemporaryRequest ||
                                                                              x.RequestStatusId == TempRequestStatus.RecurringRequest) &&
                                                                              x.ExpirationTime!.Value.AddMinutes(-1 * expiresInXMinutes) < DateTime.Now))
            {
                // With expiresInXMinutes at 15 and an expiry of 12:00, the request matches once
                // the clock passes 11:45. A null ExpirationTime throws here through !.Value.
                responseCmd.RequestId = item.RequestId;
                responseCmd.ResponseTimestamp = DateTime.Now;
                responseCmd.RequestStatusId = TempRequestStatus.ExpiresXMinutes;
                var request = this.deviceAgent.InsertRequestTemporaryDeviceArea(responseCmd);
                request.Devices = item.Devices;
                Logger.Debug("CheckDeviceAreaService - Insert expires in X minutes request - " + this.jsonSerializer.Serialize(responseCmd));
                // This pass notifies without first checking the returned RequestId.
                this.ProcessUserRequest(request);
            }

            // requests with status "expires in X minutes" whose expiration time has passed: mark expired and remove request
            foreach (var item in requestList.Where(x => x.RequestStatusId == TempRequestStatus.ExpiresXMinutes &&
                                                                              x.ExpirationTime < DateTime.Now))
            {
                // A null ExpirationTime makes the lifted < comparison false, so such a request is
                // skipped rather than throwing.
                responseCmd.RequestId = item.RequestId;
                responseCmd.ResponseTimestamp = DateTime.Now;
                responseCmd.RequestStatusId = TempRequestStatus.Expired;
                var request = this.deviceAgent.InsertRequestTemporaryDeviceArea(responseCmd);
                request.Devices = item.Devices;
                Logger.Debug("CheckDeviceAreaService - Insert expired request - " + this.jsonSerializer.Serialize(responseCmd));
                if (request.RequestId.HasValue)
                {
                    // The notification goes out only if the delete reports success; a false return
                    // leaves the Expired record inserted but unannounced.
                    if (this.deviceAgent.DeleteTemporaryDeviceArea(request.RequestId.Value))
                    {
                        this.ProcessUserRequest(request);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the situation type for the new status in configuration; FirstOrDefault gives
        /// null when no entry matches, and then no notification is sent.
        /// </summary>
        private void ProcessUserRequest(RequestTemporaryDeviceArea request)
        {
            // Matches on the status of the record returned by the insert, not on responseCmd.
            var status = this.config.DeviceRequestStatusSituations.FirstOrDefault(x => x.Status == request.RequestStatusId);
            if (status == null)
            {
                Logger.Warn("CheckDeviceAreaService - No situation configured for status " + request.RequestStatusId);
                return;
            }

            var message = this.situationMessageFactory.BuildSituationMessage(status.TypeCode, status.SubTypeCode, request);
            // The single message is wrapped in a one-element SituationCollection and sent on the
            // configured topic.
            this.messageBroker.Send(this.config.MessageBrokerTopicSendSituation, new SituationCollection(new[] { message }));
            Logger.Debug("CheckDeviceAreaService - Send Notification - " + this.jsonSerializer.Serialize(message));
        }
    }
}
