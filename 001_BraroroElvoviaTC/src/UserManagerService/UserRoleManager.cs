/*
 * Records temporary-role request commands and announces them as situation notifications. Each
 * public entry point turns its command into a RequestUserTemporaryRoles and passes it to
 * ProcessRequestAssign. That method stores the request through the user agent and finds the
 * configured situation for the request's status. It then has the factory build a message and sends
 * it to the configured broker topic.
 */
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.Users;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels.Users;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Omnia.UserManagerService.Config;
using Braroro.Elvovia.TC.UserManagerService.DataModel;
using System.Linq;

namespace Braroro.Elvovia.TC.UserManagerService
{
    public class UserRoleManager : IUserRoleManager
    {
        private readonly IServiceConfig config;
        private readonly IMessageBroker messageBroker;
        private readonly IUserAgent userAgent;
        private readonly ISituationMessageFactory situationMessageFactory;
        private readonly IJsonSerializer jsonSerializer;

        public UserRoleManager(IMessageBroker messageBroker, IUserAgent userAgent, IServiceConfig config, ISituationMessageFactory situationMessageFactory, IJsonSerializer jsonSerializer)
        {
            this.messageBroker = messageBroker;
            this.userAgent = userAgent;
            this.config = config;
            this.situationMessageFactory = situationMessageFactory;
            this.jsonSerializer = jsonSerializer;
        }

        /// <summary>
        /// The request, accept and reject commands follow the same path. They differ only in the
        /// request each command's conversion produces.
        /// </summary>
        public bool RequestAssignRoles(RequestCmd cmd)
        {
            return ProcessRequestAssign(cmd.GetRequestUserRoleFromCmd());
        }

        public bool AcceptAssignedRoles(AcceptedCmd cmd)
        {
            return ProcessRequestAssign(cmd.GetRequestUserRoleFromCmd());
        }

        public bool RejectAssignedRoles(RejectedCmd cmd)
        {
            return ProcessRequestAssign(cmd.GetRequestUserRoleFromCmd());
        }

        /// <summary>
        /// Returns true only when the store assigned a RequestId. The three callers here never pass
        /// recipient, so it stays null.
        /// </summary>
        private bool ProcessRequestAssign(RequestUserTemporaryRoles request, int? recipient = null)
        {
            var response = userAgent.InsertRequestUserTemporaryRoles(request);
            // The stored response is given the incoming roles so the factory can take area IDs
            // from them.
            response.Roles = request.Roles;

            Logger.Debug($"Api - Insert request - {jsonSerializer.Serialize(response)}");

            // Send Notification
            if (response.RequestId.HasValue)
            {
                // Matches on SituationsStatus from the incoming request, not on the stored
                // RequestStatusId. If no configured situation matches, the stored request sends no
                // notification.
                var situation = config.UserRequestStatusSituations.FirstOrDefault(x => x.Status == request.SituationsStatus);
                if (situation == null)
                {
                    Logger.Warn($"Api - No situation configured for status {request.SituationsStatus}");
                    return true;
                }

                // The stored response is passed, so parameter and recipient choice follows its
                // RequestStatusId and RequestId.
                SituationMessage situationMessage = situationMessageFactory.BuildSituationMessage(situation.TypeCode, situation.SubTypeCode, response, recipient);

                // The single message is wrapped in a one-element collection before it is sent.
                messageBroker.Send(config.MessageBrokerTopicSendSituation, new SituationCollection(new[] { situationMessage }));

                Logger.Debug($"Api - Send Notification - {jsonSerializer.Serialize(situationMessage)}");
            }

            return response.RequestId.HasValue;
        }
    }
}
