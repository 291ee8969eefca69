/*
 * Builds situation notification messages for temporary role requests and temporary device-area
 * requests. Each public BuildSituationMessage overload looks up usernames through the user agent.
 * A private switch on the request status then picks the parameter list and the user IDs to notify.
 * GetSituationMessage wraps these with a fixed sender, the current clock time and the distinct
 * area IDs from the request's roles or devices. No state is kept between calls; only the injected
 * user agent and the config's date format are shared.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataLayer.Users;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Device;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels.Users;
using Braroro.Elvovia.TC.Omnia.UserManagerService.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.UserManagerService
{
    public class SituationMessageFactory : ISituationMessageFactory
    {
        /// <summary>
        /// Supplies NotificationDateFormat, which formats every EXPTIME parameter.
        /// </summary>
        private readonly IServiceConfig config;
        private readonly IUserAgent userAgent;

        public SituationMessageFactory(IUserAgent userAgent, IServiceConfig config)
        {
            this.userAgent = userAgent;
            this.config = config;
        }

        /// <summary>
        /// The status of the request picks the parameters and user IDs. Recipient matters only for
        /// the statuses that notify a caller-chosen user.
        /// </summary>
        public SituationMessage BuildSituationMessage(int situationTypeCode, int situationSubTypeCode, RequestUserTemporaryRoles request, int? recipient = null)
        {
            // Keeps only the target and requesting users. When both IDs are equal the list holds
            // one user, and both usernames come from it.
            var users = userAgent.Select().Where(x => x.UserId == request.UserId || x.UserId == request.RequestingUserId).ToList();
            // A user that is not found gives a null username, which is passed on into the
            // parameters as it is.
            var usernames = new { TargetUsername = users.FirstOrDefault(x => x.UserId == request.UserId)?.Username, RequestingUsername = users.FirstOrDefault(x => x.UserId == request.RequestingUserId)?.Username };
            var parameters = GetUserSituationParametersByStatus(request, usernames.TargetUsername, usernames.RequestingUsername, recipient);

            // Area IDs are made distinct, so two roles in area 3 give [3]. Null Roles gives a null
            // AreasId rather than an empty list.
            return GetSituationMessage(situationTypeCode, situationSubTypeCode, parameters.Item1, parameters.Item2, request.Roles?.Select(x => x.AreaId).Distinct().ToList());
        }

        /// <summary>
        /// Device requests look up only the requesting user, so their parameters never carry a
        /// target username.
        /// </summary>
        public SituationMessage BuildSituationMessage(int situationTypeCode, int situationSubTypeCode, RequestTemporaryDeviceArea request, int? recipient = null)
        {
            // A requesting user that is not found leaves the username null.
            var usernames = userAgent.Select().FirstOrDefault(x => x.UserId == request.RequestingUserId);
            var parameters = GetDeviceSituationParametersByStatus(request, usernames?.Username);

            return GetSituationMessage(situationTypeCode, situationSubTypeCode, parameters.Item1, parameters.Item2, request.Devices?.Select(x => x.AreaId).Distinct().ToList());
        }

        /// <summary>
        /// Every message gets the same sender with Id 1, and its time is taken from Clock.Now when
        /// the message is built.
        /// </summary>
        private SituationMessage GetSituationMessage(int situationTypeCode, int situationSubTypeCode, List<Parameter> parameters, List<int> userIds, List<int> areaIds)
        {
            return new SituationMessage
            {
                Sender = new Sender() { Id = 1, Description = "UserManagerService", Type = new SenderType { Name = "UserManagerService", Description = "UserManagerService" } },
                SituationTime = Clock.Now,
                TypeCode = situationTypeCode,
                SubTypeCode = situationSubTypeCode,
                Parameters = parameters,
                UsersId = userIds,
                AreasId = areaIds
            };
        }

        /// <summary>
        /// Item1 is the parameter list and Item2 is the user IDs to notify. The cases that use
        /// recipient!.Value or ExpirationTime!.Value need those values set, or reading Value on the
        /// empty nullable throws InvalidOperationException.
        /// </summary>
        private (List<Parameter>, List<int>) GetUserSituationParametersByStatus(RequestUserTemporaryRoles request, string targetUsername, string requestingUsername, int? recipient = null)
        {
            switch (request.RequestStatusId)
            {
                // Pending notifies the target user unless users requested roles for themselves.
                // For example, UserId 5 and RequestingUserId 7 give [5], while both 5 give an
                // empty list.
                case TempRequestStatus.Pending:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("REQUESTID", request.RequestId),
                                    new Parameter("REQUESTUSERID", request.RequestingUserId),
                                    new Parameter("REQUESTINGUSERNAME", requestingUsername),
                                    new Parameter("TARGETUSERNAME", targetUsername),
                                    new Parameter("EXPTIME", (request.ExpirationTime!.Value).ToString(config.NotificationDateFormat)) },
                                request.UserId == request.RequestingUserId ? new List<int>() : new List<int>(1) { request.UserId!.Value }
                                );
                    }
                // Approved notifies the requester and sends USERID instead of REQUESTUSERID. Both
                // branches give the requester's ID: UserId 5 and RequestingUserId 7 give [7], and
                // both 5 give [5].
                case TempRequestStatus.Approved:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("REQUESTID", request.RequestId),
                                    new Parameter("USERID", request.UserId),
                                    new Parameter("REQUESTINGUSERNAME", requestingUsername),
                                    new Parameter("TARGETUSERNAME", targetUsername),
                                    new Parameter("EXPTIME", (request.ExpirationTime!.Value).ToString(config.NotificationDateFormat)) },
                                request.UserId == request.RequestingUserId ? new List<int>(1) { request.UserId!.Value } : new List<int>(1) { request.RequestingUserId!.Value }
                                );
                    }
                // Rejected picks recipients the same way as Approved, but has no expiry parameter.
                case TempRequestStatus.Rejected:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("REQUESTID", request.RequestId),
                                    new Parameter("USERID", request.UserId),
                                    new Parameter("REQUESTINGUSERNAME", requestingUsername),
                                    new Parameter("TARGETUSERNAME", targetUsername) },
                                request.UserId == request.RequestingUserId ? new List<int>(1) { request.UserId!.Value } : new List<int>(1) { request.RequestingUserId!.Value }
                                );
                    }
                // The message carries no parameters and goes only to the caller-supplied
                // recipient.
                case TempRequestStatus.RolesAvailable:
                    {
                        return (new List<Parameter>(), new List<int>(1) { recipient!.Value });
                    }
                // Unlike Rejected, there is no REQUESTID, and the message goes to the
                // caller-supplied recipient rather than the requester.
                case TempRequestStatus.RejectionAlert:
                    {
                        return (new List<Parameter>() {
                                    new Parameter("USERID", request.UserId),
                                    new Parameter("REQUESTINGUSERNAME", requestingUsername),
                                    new Parameter("TARGETUSERNAME", targetUsername) }, new List<int>(1) { recipient!.Value });
                    }
                // Only the expiry time is sent, formatted with the configured notification date
                // format.
                case TempRequestStatus.TemporaryRolesAssigned:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("EXPTIME", (request.ExpirationTime!.Value).ToString(config.NotificationDateFormat)) },
                                new List<int>(1) { recipient!.Value }
                                );
                    }
                case TempRequestStatus.TemporaryRolesRemoved:
                    {
                        return (new List<Parameter>(), new List<int>(1) { recipient!.Value });
                    }
                // Any other status produces a message with no parameters and no user IDs, though
                // area IDs are still attached.
                default:
                    return (new List<Parameter>(), new List<int>());
            }
        }

        /// <summary>
        /// Unlike the role version, this never takes a recipient. Each case gets its user IDs from
        /// the request itself, or sends none.
        /// </summary>
        private (List<Parameter>, List<int>) GetDeviceSituationParametersByStatus(RequestTemporaryDeviceArea request, string? requestingUsername)
        {
            switch (request.RequestStatusId)
            {
                // A pending device request names no users to notify, so only its area IDs address
                // it.
                case TempRequestStatus.Pending:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("REQUESTID", request.RequestId),
                                    new Parameter("REQUESTUSERID", request.RequestingUserId),
                                    new Parameter("REQUESTINGUSERNAME", requestingUsername),
                                    new Parameter("EXPTIME", request.ExpirationTime!.Value.ToString(config.NotificationDateFormat)) },
                                new List<int>()
                                );
                    }
                // Approved, Rejected and DevicesAvailable all notify the requesting user, and need
                // RequestingUserId to have a value.
                case TempRequestStatus.Approved:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("REQUESTID", request.RequestId),
                                    new Parameter("REQUESTINGUSERNAME", requestingUsername),
                                    new Parameter("EXPTIME", request.ExpirationTime!.Value.ToString(config.NotificationDateFormat)) },
                                new List<int>(1) { request.RequestingUserId!.Value }
                                );
                    }
                case TempRequestStatus.Rejected:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("REQUESTID", request.RequestId),
                                    new Parameter("REQUESTINGUSERNAME", requestingUsername) },
                                new List<int>(1) { request.RequestingUserId!.Value }
                                );
                    }
                case TempRequestStatus.DevicesAvailable:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("REQUESTID", request.RequestId),
                                    new Parameter("REQUESTINGUSERNAME", requestingUsername) },
                                new List<int>(1) { request.RequestingUserId!.Value }
                                );
                    }
                // Assigned permissions carry the formatted expiry time but name no users.
                case TempRequestStatus.TemporaryPermissionsAssigned:
                    {
                        return (
                                new List<Parameter>() {
                                    new Parameter("EXPTIME", request.ExpirationTime!.Value.ToString(config.NotificationDateFormat)), },
                                new List<int>()
                                );
                    }
                // Removal sends neither parameters nor user IDs, the same result as the default
                // case.
                case TempRequestStatus.TemporaryPermissionsRemoved:
                    {
                        return (new List<Parameter>(), new List<int>());
                    }
                default:
                    return (new List<Parameter>(), new List<int>());
            }
        }
    }
}
