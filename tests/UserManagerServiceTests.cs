/*
 * Exercises the user manager service's role and device request endpoints and its timeout timers,
 * checking both the rows its data layer agents store and the notifications it writes to the
 * SituationNotifications topic of the file-based broker. Each test starts its own service with a
 * fresh broker folder, so the topic holds only that test's messages, and Situations flattens every
 * situation in every line into tuples in send order. Start sets the timeout service's interval:
 * long by default, short in the two expiry tests that wait for its ticks. Request ids are read
 * back from the REQUESTID parameter of the notifications and then used to accept, reject or look
 * up the stored rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataLayer.Device;
using Braroro.Elvovia.TC.Libs.DataLayer.Users;
using Braroro.Elvovia.TC.UserManagerService;
using Braroro.Elvovia.TC.UserManagerService.DataModel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    public class UserManagerServiceTests
    {
        /// <summary>
        /// Messages reads this topic from a .jsonl file in the broker folder.
        /// </summary>
        private const string Topic = "SituationNotifications";

        private static Task<RunningService> Start(double interval = 3600)
            => RunningService.StartAsync(DependencyFactory.Instance, $"--ServiceConfig:TimeoutService:Interval={interval}");

        /// <summary>
        /// A non-success status fails the test through EnsureSuccessStatusCode; otherwise the
        /// boolean answer says whether the service acted, for example false for an unknown request
        /// id.
        /// </summary>
        private static async Task<bool> Post(RunningService service, string action, object body)
        {
            var response = await service.Http.PostAsJsonAsync("api/" + action, body);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<bool>();
        }

        /// <summary>
        /// A role request for two permissions in area 4; the request time defaults to now and the
        /// expiry to a day later, and the expiry tests move them.
        /// </summary>
        private static object Roles(int requesting, int user, DateTime? requested = null, DateTime? expires = null)
            => new { RequestingUserId = requesting, UserId = user, RequestTimestamp = requested ?? DateTime.Now, ExpirationTime = expires ?? DateTime.Now.AddDays(1), Roles = new[] { new { PermissionId = 7, AreaId = 4 }, new { PermissionId = 8, AreaId = 4 } } };

        /// <summary>
        /// A device request for one device in area 2; admin marks the requester as a temporary
        /// asset admin.
        /// </summary>
        private static object Devices(int requesting, bool admin = false, DateTime? requested = null, DateTime? expires = null)
            => new { RequestingUserId = requesting, IsTemporaryAssetAdmin = admin, RequestTimestamp = requested ?? DateTime.Now, ExpirationTime = expires ?? DateTime.Now.AddDays(1), Device = new[] { new { ObjectTypeId = 3, DeviceId = 7, AreaId = 2 } } };

        /// <summary>Each message sent: its sub type code, recipients, areas and parameters.</summary>
        private static List<(int Type, int SubType, int[] Users, int[] Areas, Dictionary<string, string> Parameters)> Situations(RunningService service)
            => service.Messages(Topic).SelectMany(line => JsonDocument.Parse(line).RootElement.GetProperty("Situations").EnumerateArray()).Select(s => (
                s.GetProperty("TypeCode").GetInt32(),
                s.GetProperty("SubTypeCode").GetInt32(),
                s.GetProperty("UsersId").EnumerateArray().Select(u => u.GetInt32()).ToArray(),
                s.GetProperty("AreasId").ValueKind == JsonValueKind.Array ? s.GetProperty("AreasId").EnumerateArray().Select(a => a.GetInt32()).ToArray() : null,
                s.GetProperty("Parameters").EnumerateArray().ToDictionary(p => p.GetProperty("Key").GetString(), p => p.GetProperty("Value").GetString()))).ToList();

        [Fact]
        public async Task RequestAssignRoles_StoresTheRequestAndTellsTheUsersTheFactoryPicks()
        {
            await using var service = await Start();

            // The first request is by user 1 for user 2; the second is by user 3 for itself.
            Assert.True(await Post(service, "UserManagerService/RequestAssignRoles", Roles(1, 2)));
            Assert.True(await Post(service, "UserManagerService/RequestAssignRoles", Roles(3, 3)));

            var sent = Situations(service);
            Assert.Equal(2, sent.Count);
            // Type 900 subtype 2 goes to user 2 for area 4, with both user names filled in from
            // the sample.
            Assert.Equal((900, 2), (sent[0].Type, sent[0].SubType));
            Assert.Equal(new[] { 2 }, sent[0].Users);
            Assert.Equal(new[] { 4 }, sent[0].Areas);
            Assert.Equal("admin", sent[0].Parameters["REQUESTINGUSERNAME"]);
            Assert.Equal("operator.north", sent[0].Parameters["TARGETUSERNAME"]);
            // A request for oneself gets subtype 1 and no listed recipients.
            Assert.Equal((900, 1), (sent[1].Type, sent[1].SubType));
            Assert.Empty(sent[1].Users);
            // The stored request has one row per requested role, both with status 1.
            var stored = service.Services.GetRequiredService<IUserAgent>().SelectUserTempRolesRequestList().Where(r => r.RequestId == int.Parse(sent[0].Parameters["REQUESTID"])).ToList();
            Assert.Equal(new int?[] { 7, 8 }, stored.Select(r => r.TargetRoleId));
            Assert.All(stored, r => Assert.Equal(1, r.RequestStatusId));
        }

        [Fact]
        public async Task AcceptAndRejectAssignedRoles_AnswerTheStoredRequestAndTellTheRequester()
        {
            await using var service = await Start();
            await Post(service, "UserManagerService/RequestAssignRoles", Roles(1, 2));
            await Post(service, "UserManagerService/RequestAssignRoles", Roles(1, 3));
            var ids = Situations(service).Select(s => int.Parse(s.Parameters["REQUESTID"])).ToArray();

            // Accept and reject each answer true for a known id and false for 999, without an
            // error status.
            Assert.True(await Post(service, "UserManagerService/AcceptAssignedRoles", new { RequestId = ids[0] }));
            Assert.True(await Post(service, "UserManagerService/RejectAssignedRoles", new { RequestId = ids[1] }));
            Assert.False(await Post(service, "UserManagerService/AcceptAssignedRoles", new { RequestId = 999 }));
            Assert.False(await Post(service, "UserManagerService/RejectAssignedRoles", new { RequestId = 999 }));

            // Skips the two request notifications, leaving only the answers.
            var sent = Situations(service).Skip(2).ToList();
            Assert.Equal(2, sent.Count);
            // Acceptance sends subtype 3 to requester 1 with the target user id and an expiry
            // time; rejection sends subtype 4.
            Assert.Equal((3, "2", 1), (sent[0].SubType, sent[0].Parameters["USERID"], sent[0].Users.Single()));
            Assert.True(sent[0].Parameters.ContainsKey("EXPTIME"));
            Assert.Equal((4, "3", 1), (sent[1].SubType, sent[1].Parameters["USERID"], sent[1].Users.Single()));
            // Every row of the accepted request turns to status 2 and every row of the rejected
            // one to 3.
            var statuses = service.Services.GetRequiredService<IUserAgent>().SelectUserTempRolesRequestList().ToLookup(r => r.RequestId, r => r.RequestStatusId);
            Assert.All(statuses[ids[0]], s => Assert.Equal(2, s));
            Assert.All(statuses[ids[1]], s => Assert.Equal(3, s));
        }

        [Fact]
        public async Task DeviceRequests_ArePendingUntilAnsweredOrAcceptedAtOnceForATemporaryAssetAdmin()
        {
            await using var service = await Start();

            Assert.True(await Post(service, "DeviceManagerService/RequestAssignDevice", Devices(2)));
            // User 2's request stays pending; user 3, a temporary asset admin, is accepted at
            // once.
            Assert.True(await Post(service, "DeviceManagerService/RequestAssignDevice", Devices(3, admin: true)));
            // Each request sends one subtype-1 notification, so the ids come out in request order.
            var ids = Situations(service).Where(s => s.SubType == 1).Select(s => int.Parse(s.Parameters["REQUESTID"])).ToArray();
            Assert.True(await Post(service, "DeviceManagerService/RejectAssignedDevice", new { RequestId = ids[0] }));
            Assert.False(await Post(service, "DeviceManagerService/AcceptAssignedDevice", new { RequestId = 999 }));

            var sent = Situations(service);
            // Type 901 throughout: two request notifications, subtype 2 to user 3 for the admin's
            // immediate acceptance, then subtype 3 to user 2 for the rejection.
            Assert.Equal(new[] { (901, 1), (901, 1), (901, 2), (901, 3) }, sent.Select(s => (s.Type, s.SubType)));
            // The request notification names no user but carries area 2.
            Assert.Empty(sent[0].Users);
            Assert.Equal(new[] { 2 }, sent[0].Areas);
            Assert.Equal(new[] { 3 }, sent[2].Users);
            Assert.Equal("operator.south", sent[2].Parameters["REQUESTINGUSERNAME"]);
            Assert.Equal(new[] { 2 }, sent[3].Users);
            var statuses = service.Services.GetRequiredService<IDeviceAgent>().SelectTempDeviceAreaRequestList().ToDictionary(r => r.RequestId, r => r.RequestStatusId);
            Assert.Equal((3, 2), (statuses[ids[0]], statuses[ids[1]]));
            // GetRequestDeviceAreaFromCmd takes the row's user from UserId rather than
            // RequestingUserId.
            Assert.Equal(5, new RequestCmd { RequestingUserId = 1, UserId = 5, Device = new List<RequestDevice>() }.GetRequestDeviceAreaFromCmd().UserId);
        }

        [Fact]
        public async Task ARequestWhoseStatusHasNoConfiguredSituation_IsStoredWithoutANotification()
        {
            // The overrides rename the user entry at index 1 and the device entry at index 0 to
            // Expired, so no configured situation matches the status a new request is stored with.
            await using var service = await RunningService.StartAsync(
                DependencyFactory.Instance, "--ServiceConfig:UserRequestStatusSituations:1:Status=Expired", "--ServiceConfig:DeviceRequestStatusSituations:0:Status=Expired");

            Assert.True(await Post(service, "UserManagerService/RequestAssignRoles", Roles(1, 2)));
            Assert.True(await Post(service, "DeviceManagerService/RequestAssignDevice", Devices(2)));

            // Nothing is sent, yet both requests are stored pending with status 1.
            Assert.Empty(service.Messages(Topic));
            Assert.Contains(service.Services.GetRequiredService<IUserAgent>().SelectUserTempRolesRequestList(), r => r.TargetUserId == 2 && r.RequestStatusId == 1);
            Assert.Contains(service.Services.GetRequiredService<IDeviceAgent>().SelectTempDeviceAreaRequestList(), r => r.RequestingUserId == 2 && r.RequestStatusId == 1);
        }

        [Fact]
        public async Task ABodyThatCannotBeReadAnswersBadRequest()
        {
            await using var service = await Start();

            // A string RequestId cannot bind to the numeric field, so the answer is 400 and
            // nothing is sent.
            var response = await service.Http.PostAsync("api/UserManagerService/AcceptAssignedRoles", new StringContent("{\"RequestId\":\"x\"}", System.Text.Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Empty(service.Messages(Topic));
        }

        [Fact]
        public async Task CheckUserRoleService_ExpiresUnansweredRequestsAndRemindsThenRemovesExpiredOnes()
        {
            // A short interval so the timeout service ticks several times within the polling
            // limit.
            await using var service = await Start(interval: 0.5);
            var agent = service.Services.GetRequiredService<IUserAgent>();
            var old = DateTime.Now.AddHours(-2);
            // Two requests backdated by two hours stay unanswered; the third, by user 2 for
            // itself, expired a second ago and is accepted below so the timer has an expired
            // accepted request to handle.
            await Post(service, "UserManagerService/RequestAssignRoles", Roles(1, 2, requested: old));
            await Post(service, "UserManagerService/RequestAssignRoles", Roles(3, 3, requested: old));
            await Post(service, "UserManagerService/RequestAssignRoles", Roles(2, 2, expires: DateTime.Now.AddSeconds(-1)));
            // Index 2 is the third request's notification, since each request has sent exactly one
            // so far.
            var expiring = int.Parse(Situations(service)[2].Parameters["REQUESTID"]);
            await Post(service, "UserManagerService/AcceptAssignedRoles", new { RequestId = expiring });

            // Four messages come from the requests and the acceptance; waiting for eight leaves
            // room for the timer's.
            Assert.True(await RunningService.Eventually(() => Situations(service).Count >= 8));

            var sent = Situations(service).Skip(4).ToList();
            Assert.Contains(sent, s => s.SubType == 6 && s.Users.SequenceEqual(new[] { 1 }) && s.Parameters["TARGETUSERNAME"] == "operator.north");
            Assert.Contains(sent, s => s.SubType == 5 && s.Users.SequenceEqual(new[] { 3 }));
            // From the timer, user 2 receives exactly subtype 7 then subtype 8.
            Assert.Equal(new[] { 7, 8 }, sent.Where(s => s.Users.SequenceEqual(new[] { 2 })).Select(s => s.SubType));
            // The expired accepted request is removed from storage.
            Assert.DoesNotContain(agent.SelectUserTempRolesRequestList(), r => r.RequestId == expiring);
            // Past request id 1, the remaining rows hold only statuses 4 and 5.
            Assert.Equal(new[] { 4, 5 }, agent.SelectUserTempRolesRequestList().Where(r => r.RequestId > 1).Select(r => r.RequestStatusId!.Value).Distinct().OrderBy(s => s));
        }

        [Fact]
        public async Task CheckDeviceAreaService_ExpiresUnansweredRequestsAndRemindsThenRemovesExpiredOnes()
        {
            await using var service = await Start(interval: 0.5);
            var agent = service.Services.GetRequiredService<IDeviceAgent>();
            // A device request backdated by two hours stays unanswered.
            await Post(service, "DeviceManagerService/RequestAssignDevice", Devices(2, requested: DateTime.Now.AddHours(-2)));
            // The admin request is accepted at once but already expired, so the timer should
            // remove it.
            await Post(service, "DeviceManagerService/RequestAssignDevice", Devices(3, admin: true, expires: DateTime.Now.AddSeconds(-1)));
            // Index 1 is the admin request's notification; its immediate acceptance follows at
            // index 2.
            var expiring = int.Parse(Situations(service)[1].Parameters["REQUESTID"]);

            // Three messages come from the requests; waiting for six leaves room for the timer's.
            Assert.True(await RunningService.Eventually(() => Situations(service).Count >= 6));

            var sent = Situations(service).Skip(3).ToList();
            Assert.Contains(sent, s => s.SubType == 4 && s.Users.SequenceEqual(new[] { 2 }) && s.Areas.SequenceEqual(new[] { 2 }));
            // Apart from subtype 4, the timer sends subtype 5 then 6, in that order.
            Assert.Equal(new[] { 5, 6 }, sent.Where(s => s.SubType != 4).Select(s => s.SubType));
            Assert.DoesNotContain(agent.SelectTempDeviceAreaRequestList(), r => r.RequestId == expiring);
        }
    }
}
