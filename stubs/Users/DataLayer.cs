// Stand-in for Braroro.Elvovia.TC.Libs.DataLayer.Users / .Device and their registrations (UseDataLayerOmnia,
// UseDataLayerMistic). The databases are servers that can't be had: the tables are kept in memory, loaded at start
// from the sample data file (sections Users, RoleRequests, DeviceRequests).
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Stubs;
using Braroro.Elvovia.TC.Libs.DataLayer.Device;
using Braroro.Elvovia.TC.Libs.DataLayer.Users;
using Braroro.Elvovia.TC.Libs.DataModels.Device;
using Braroro.Elvovia.TC.Libs.DataModels.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Users
{
    public interface IUserAgent
    {
        IEnumerable<User> Select();

        /// <summary>One row per stored request and role.</summary>
        IEnumerable<UserTempRoleRequest> SelectUserTempRolesRequestList();

        /// <summary>
        /// Without RequestId: stores a new request. With RequestId: writes the answer (status, response time) on the
        /// stored request. Gives back the whole stored request, or one without RequestId when there is none.
        /// </summary>
        RequestUserTemporaryRoles InsertRequestUserTemporaryRoles(RequestUserTemporaryRoles request);

        bool DeleteUserTemporaryRoles(int requestId);
    }

    internal sealed class UserAgent : IUserAgent
    {
        private readonly List<User> users;
        private readonly RequestTable<RequestUserTemporaryRoles> requests;

        public UserAgent(StubDataFile data)
        {
            this.users = data.Read<List<User>>("Users") ?? new List<User>();
            this.requests = new RequestTable<RequestUserTemporaryRoles>(
                data.Read<List<RequestUserTemporaryRoles>>("RoleRequests"), r => r.RequestId, (r, id) => r.RequestId = id, r => r.Copy());
        }

        public IEnumerable<User> Select() => this.users.ToList();

        public IEnumerable<UserTempRoleRequest> SelectUserTempRolesRequestList()
            => this.requests.All().SelectMany(r => (r.Roles ?? new List<RequestRole>()).Select(role => new UserTempRoleRequest
            {
                RequestId = r.RequestId,
                RequestingUserId = r.RequestingUserId,
                TargetUserId = r.UserId,
                RequestTimestamp = r.RequestTimestamp,
                RequestStatusId = (int)r.RequestStatusId,
                ExpirationTime = r.ExpirationTime,
                TargetRoleId = role.PermissionId,
                TargetAreaId = role.AreaId,
            })).ToList();

        public RequestUserTemporaryRoles InsertRequestUserTemporaryRoles(RequestUserTemporaryRoles request)
            => this.requests.Insert(request, (stored, answer) =>
            {
                stored.RequestStatusId = answer.RequestStatusId;
                stored.ResponseTimestamp = answer.ResponseTimestamp;
            });

        public bool DeleteUserTemporaryRoles(int requestId) => this.requests.Delete(requestId);
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Device
{
    public interface IDeviceAgent
    {
        /// <summary>One row per stored request and device.</summary>
        IEnumerable<TempDeviceAreaRequest> SelectTempDeviceAreaRequestList();

        /// <summary>As IUserAgent.InsertRequestUserTemporaryRoles, for device area requests.</summary>
        RequestTemporaryDeviceArea InsertRequestTemporaryDeviceArea(RequestTemporaryDeviceArea request);

        bool DeleteTemporaryDeviceArea(int requestId);
    }

    internal sealed class DeviceAgent : IDeviceAgent
    {
        private readonly RequestTable<RequestTemporaryDeviceArea> requests;

        public DeviceAgent(StubDataFile data)
            => this.requests = new RequestTable<RequestTemporaryDeviceArea>(
                data.Read<List<RequestTemporaryDeviceArea>>("DeviceRequests"), r => r.RequestId, (r, id) => r.RequestId = id, r => r.Copy());

        public IEnumerable<TempDeviceAreaRequest> SelectTempDeviceAreaRequestList()
            => this.requests.All().SelectMany(r => (r.Devices ?? new List<RequestDeviceArea>()).Select(device => new TempDeviceAreaRequest
            {
                RequestId = r.RequestId,
                RequestingUserId = r.RequestingUserId,
                RequestTimestamp = r.RequestTimestamp,
                RequestStatusId = (int)r.RequestStatusId,
                ExpirationTime = r.ExpirationTime,
                TargetObjectTypeId = device.ObjectTypeId,
                TargetDeviceId = device.DeviceId,
                TargetAreaId = device.AreaId,
            })).ToList();

        public RequestTemporaryDeviceArea InsertRequestTemporaryDeviceArea(RequestTemporaryDeviceArea request)
            => this.requests.Insert(request, (stored, answer) =>
            {
                stored.RequestStatusId = answer.RequestStatusId;
                stored.ResponseTimestamp = answer.ResponseTimestamp;
            });

        public bool DeleteTemporaryDeviceArea(int requestId) => this.requests.Delete(requestId);
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer
{
    /// <summary>A table of requests keyed by RequestId, the next id following the highest stored one.</summary>
    internal sealed class RequestTable<T>
        where T : class, new()
    {
        private readonly object sync = new();
        private readonly Dictionary<int, T> rows = new();
        private readonly Func<T, int?> id;
        private readonly Action<T, int> setId;
        private readonly Func<T, T> copy;
        private int nextId = 1;

        public RequestTable(IEnumerable<T> initial, Func<T, int?> id, Action<T, int> setId, Func<T, T> copy)
        {
            this.id = id;
            this.setId = setId;
            this.copy = copy;
            foreach (var row in initial ?? Enumerable.Empty<T>())
            {
                this.Add(row);
            }
        }

        public List<T> All()
        {
            lock (this.sync)
            {
                return this.rows.Values.Select(this.copy).ToList();
            }
        }

        public T Insert(T request, Action<T, T> answer)
        {
            lock (this.sync)
            {
                if (!this.id(request).HasValue)
                {
                    return this.copy(this.Add(this.copy(request)));
                }

                if (!this.rows.TryGetValue(this.id(request).Value, out var stored))
                {
                    return new T();
                }

                answer(stored, request);
                return this.copy(stored);
            }
        }

        public bool Delete(int requestId)
        {
            lock (this.sync)
            {
                return this.rows.Remove(requestId);
            }
        }

        private T Add(T row)
        {
            var rowId = this.id(row) ?? this.nextId;
            this.setId(row, rowId);
            this.rows[rowId] = row;
            this.nextId = Math.Max(this.nextId, rowId + 1);
            return row;
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia
{
    public static partial class DataLayerOmniaRegistration
    {
        static partial void RegisterUsers(DependencyFactoryBase factory) => factory.Services.TryAddSingleton<IUserAgent, UserAgent>();
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Mistic
{
    public static class DataLayerMisticRegistration
    {
        public static DependencyFactoryBase UseDataLayerMistic(this DependencyFactoryBase factory)
        {
            factory.Services.TryAddSingleton<IDeviceAgent, DeviceAgent>();
            return factory;
        }
    }
}
