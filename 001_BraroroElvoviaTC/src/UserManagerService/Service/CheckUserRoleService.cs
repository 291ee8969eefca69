/*
 * On each timer tick, scans the temporary role requests, advances each through its time-based
 * statuses and notifies a chosen user of every change. Flat rows from the user agent are grouped
 * into one request per request-level key, which includes the target user, each holding its list of
 * roles. Three passes handle pending requests past the answer timeout, granted requests nearing
 * expiry, and requests whose expiry has passed. Each pass inserts a new status record and passes
 * it, together with a recipient id, to ProcessUserRequest, which publishes the matching configured
 * situation.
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
    using Braroro.Elvovia.TC.Libs.DataLayer.Users;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
    using Braroro.Elvovia.TC.Libs.DataModels.Users;
    using Braroro.Elvovia.TC.Libs.Messaging;
    using Braroro.Elvovia.TC.Omnia.UserManagerService.Config;

    internal class CheckUserRoleService : HostedServiceBase
    {
        private readonly IServiceConfig config;
        private readonly IMessageBroker messageBroker;
        /// <summary>
        /// Supplies the flattened role-request rows, stores each status change and deletes expired
        /// temporary roles.
        /// </summary>
        private readonly IUserAgent userAgent;
        private readonly ISituationMessageFactory situationMessageFactory;
        private readonly IJsonSerializer jsonSerializer;

        public CheckUserRoleService(IServiceConfig config, IMessageBroker messageBroker, IUserAgent agent, ISituationMessageFactory situationMessageFactory, IJsonSerializer jsonSerializer)
        {
            this.config = config;
            this.messageBroker = messageBroker;
            this.userAgent = agent;
            this.situationMessageFactory = situationMessageFactory;
            this.jsonSerializer = jsonSerializer;
        }

        /// <summary>
        /// Arms the timer with TimeoutService and returns at once; the scanning happens in
        /// OnTimerElapsed.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            this.StartTimer(this.config.TimeoutService);
            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object? state)
        {
            // Shared by every insert in all three passes; only RequestId, ResponseTimestamp and
            // RequestStatusId are rewritten each time.
            var responseCmd = new RequestUserTemporaryRoles();
            var timeout = this.config.TimeoutRoleResponseInMinutes;
            var expiresInXMinutes = this.config.ExpiresInXMinutes;

            // The agent returns one row per target role and area, and rows that agree on request,
            // requester, target user, timestamp, status and expiry form one request. For instance,
            // two rows for request 8 with roles 3 and 4 yield one request holding two Roles. A
            // null status, role or area id throws through !.Value.
            var grouped = this.userAgent.SelectUserTempRolesRequestList().
            GroupBy(x => new { x.RequestId, x.RequestingUserId, x.TargetUserId, x.RequestTimestamp, RequestStatusId = x.RequestStatusId!.Value, x.ExpirationTime }).
            Select(group =>
                new RequestUserTemporaryRoles()
                {
                    RequestId = group.Key.RequestId,
                    RequestingUserId = group.Key.RequestingUserId,
                    UserId = group.Key.TargetUserId,
                    RequestTimestamp = group.Key.RequestTimestamp,
                    ExpirationTime = group.Key.ExpirationTime,
                    RequestStatusId = (TempRequestStatus)group.First().RequestStatusId!.Value,
                    Roles = group.Select(x =>
                        new RequestRole()
                        {
                            PermissionId = x.TargetRoleId!.Value,
                            AreaId = x.TargetAreaId!.Value,
                        }).
                        ToList(),
                }).
            ToList();

            // requests with status "pending request" which the users has not responded within the timeout: change status to "request expired without answer"
            foreach (var item in grouped.Where(x => x.RequestStatusId == TempRequestStatus.PendingRequest &&
                                                                              x.RequestTimestamp!.Value.AddMinutes(timeout) < DateTime.Now))
            {
                // With a 20-minute timeout, a pending request stamped 09:00 qualifies once the
                // time is past 09:20.
                responseCmd.RequestId = item.RequestId;
                responseCmd.ResponseTimestamp = DateTime.Now;
                // A request made for another user expires as ExpiredWithoutAnswerByAdmin, and a
                // request made for oneself expires as ExpiredWithoutAnswer. Requester 7 for target
                // 9 gives the former; requester 5 for target 5 gives the latter.
                responseCmd.RequestStatusId = item.RequestingUserId != item.UserId ? TempRequestStatus.ExpiredWithoutAnswerByAdmin : TempRequestStatus.ExpiredWithoutAnswer;
                // Both branches yield the RequestingUserId value, so this pass notifies the
                // requester, such as user 7 above. The other two passes notify the target user
                // instead.
                int? recipient = item.RequestingUserId != item.UserId ? item.RequestingUserId : item.UserId;
                var request = this.userAgent.InsertRequestUserTemporaryRoles(responseCmd);
                Logger.Debug("CheckUserRoleService - Insert timeout request - " + this.jsonSerializer.Serialize(responseCmd));
                // Only a record that came back with an id triggers a notification.
                if (request.RequestId.HasValue)
                {
                    this.ProcessUserRequest(request, recipient);
                }
            }

            // requests with status "temporary request" or "recurring request" about to expire: send reminder and change status to "expires in X minutes"
            foreach (var item in grouped.Where(x => (x.RequestStatusId == TempRequestStatus.TemporaryRequest ||
                                                                              x.RequestStatusId == TempRequestStatus.RecurringRequest) &&
                                                                              x.ExpirationTime!.Value.AddMinutes(-1 * expiresInXMinutes) < DateTime.Now))
            {
                // Matches from expiresInXMinutes before ExpirationTime onward. A null
                // ExpirationTime throws via !.Value, and the returned record is notified without
                // an id check.
                responseCmd.RequestId = item.RequestId;
                responseCmd.ResponseTimestamp = DateTime.Now;
                responseCmd.RequestStatusId = TempRequestStatus.ExpiresXMinutes;
                var request = this.userAgent.InsertRequestUserTemporaryRoles(responseCmd);
                Logger.Debug("CheckUserRoleService - Insert expires in X minutes request - " + this.jsonSerializer.Serialize(responseCmd));
                this.ProcessUserRequest(request, item.UserId);
            }

            // requests with status "expires in X minutes" whose expiration time has passed: mark expired and remove request
            foreach (var item in grouped.Where(x => x.RequestStatusId == TempRequestStatus.ExpiresXMinutes &&
                                                                              x.ExpirationTime < DateTime.Now))
            {
                // A null ExpirationTime makes the lifted comparison false, so the request is
                // skipped.
                responseCmd.RequestId = item.RequestId;
                responseCmd.ResponseTimestamp = DateTime.Now;
                responseCmd.RequestStatusId = TempRequestStatus.Expired;
                var request = this.userAgent.InsertRequestUserTemporaryRoles(responseCmd);
                Logger.Debug("CheckUserRoleService - Insert expired request - " + this.jsonSerializer.Serialize(responseCmd));
                if (request.RequestId.HasValue)
                {
                    // The notification follows only a deletion that reports success.
                    if (this.userAgent.DeleteUserTemporaryRoles(request.RequestId.Value))
                    {
                        this.ProcessUserRequest(request, item.UserId);
                    }
                }
            }
        }

        /// <summary>
        /// The recipient is handed unchanged to the message factory along with the inserted record.
        /// </summary>
        private void ProcessUserRequest(RequestUserTemporaryRoles request, int? recipient)
        {
            // FirstOrDefault gives null for a status that has no configured situation, which
            // sends no notification.
            var status = this.config.UserRequestStatusSituations.FirstOrDefault(x => x.Status == request.RequestStatusId);
            if (status == null)
            {
                Logger.Warn("CheckUserRoleService - No situation configured for status " + request.RequestStatusId);
                return;
            }

            var message = this.situationMessageFactory.BuildSituationMessage(status.TypeCode, status.SubTypeCode, request, recipient);
            // Published as a one-element SituationCollection on the configured topic.
            this.messageBroker.Send(this.config.MessageBrokerTopicSendSituation, new SituationCollection(new[] { message }));
            Logger.Debug("CheckUserRoleService - Send Notification - " + this.jsonSerializer.Serialize(message));
        }
    }
}
