// Stand-in for Braroro.Elvovia.TC.Omnia.OmniaServerGateway (the REST gateway to the Omnia server): its settings
// (section "OmniaServerGateway": the key/value parameters sent with the events calls), the results of the events
// calls and the request that ends an event. The server itself is the in-memory stand-in in EventsSynchronization.cs.
using System.Collections.Generic;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Config;
using OmniaServer.DataLayer.V5.Events;

namespace Braroro.Elvovia.TC.Omnia.OmniaServerGateway
{
    public static class OmniaServerGatewayRegistration
    {
        /// <summary>Serves the "OmniaServerGateway" settings section as IGatewayConfig.</summary>
        public static DependencyFactoryBase UseOmniaServerGateway(this DependencyFactoryBase factory)
            => factory.RegisterConfig<IGatewayConfig, GatewayConfig>();
    }
}

namespace Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Config
{
    public interface IGatewayConfig
    {
        EventsRestConfig EventsRest { get; }
    }

    [ConfigSection("OmniaServerGateway")]
    public class GatewayConfig : IGatewayConfig
    {
        public EventsRestConfig EventsRest { get; set; } = new EventsRestConfig();
    }

    /// <summary>The events calls: Send (add, update, end) and GetAll (read).</summary>
    public class EventsRestConfig
    {
        public RestCallConfig Send { get; set; } = new RestCallConfig();

        public RestCallConfig GetAll { get; set; } = new RestCallConfig();
    }

    public class RestCallConfig
    {
        public List<RestParameter> Parameters { get; set; } = new List<RestParameter>();
    }

    public class RestParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events
{
    /// <summary>The answer to one added or updated event: the event as the server stored it.</summary>
    public class EventAddOrUpdateResult
    {
        public Event NewEvent { get; set; }
    }

    /// <summary>The answer to one terminate request: whether the server ended the event.</summary>
    public class EventTerminateOrCloseResult
    {
        public bool Success { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events.DataModel
{
    /// <summary>Asks the server to end the event with this code, or, when the code is empty, the one with this Uuid.</summary>
    public class EventTerminateOrCloseRequest
    {
        public EventTerminateOrCloseRequest()
        {
        }

        public EventTerminateOrCloseRequest(string eventCode, string uuid)
        {
            this.EventCode = eventCode;
            this.Uuid = uuid;
        }

        public string EventCode { get; set; }

        public string Uuid { get; set; }
    }
}
