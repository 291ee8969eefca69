/*
 * Serves HTTP endpoints that list configured event paths and report, for one path, which
 * configured event kinds currently match live events on its arcs. Event configurations and
 * path-to-configuration links come from IEventPathAgent, paths and their arcs from IPathProvider,
 * and live events from ISynchronizerAgent. MeasureKey names each configuration, which ties the
 * supported-measures listing to the Key values in measurement results. CompareProperty applies the
 * matching rule, in which "any" in a configuration field acts as a wildcard for subtype, impact
 * and severity.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using OmniaServer.DataLayer.V5.Events;
using Braroro.Elvovia.TC.Libs.DataLayer.EventPathSolver;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Omnia.EventPathSolver.BusinessLogic;
using Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel;
using Braroro.Elvovia.Libs.Serialization;

namespace Braroro.Elvovia.TC.Omnia.ServiceTemplate.Controllers.V1
{
    public class EventPathController : HostedControllerBase
    {
        private readonly IJsonSerializer jsonSerializer;
        private readonly ISynchronizerAgent synchronizerAgent;
        private readonly IPathProvider pathProvider;
        private readonly IEventPathAgent eventPathRepository;

        public EventPathController(IJsonSerializer jsonSerializer, ISynchronizerAgent synchronizerAgent, IPathProvider pathProvider, IEventPathAgent eventPathRepository)
        {
            this.jsonSerializer = jsonSerializer;
            this.synchronizerAgent = synchronizerAgent;
            this.pathProvider = pathProvider;
            this.eventPathRepository = eventPathRepository;
        }

        [HttpGet]
        [Route("v1/[controller]/supportedmeasures")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(List<SupportedMeasure>), 200)]
        [EnableCors("allowAny")]
        public ActionResult<List<SupportedMeasure>> GetSupportedMeasurements()
        {
            // The HashSet drops duplicate keys, so configurations with the same type, subtype,
            // severity and impact appear once. Every unit is reported as "Number".
            var supportedMeasures = new HashSet<string>(eventPathRepository.SelectEvtConfig().Select(MeasureKey)).Select(item => new SupportedMeasure()
            {
                MeasureType = item,
                UnitOfMeasure = "Number"
            }
            ).ToList();
            return Ok(supportedMeasures);
        }

        [HttpGet]
        [Route("v1/[controller]")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(List<Equipment>), 200)]
        [EnableCors("allowAny")]
        public ActionResult<List<Equipment>> GetData(string token)
        {
            // Only paths linked to at least one event configuration are listed. Their guids are
            // turned into strings and compared with the provider's Uid.
            var pathGuids = eventPathRepository.SelectEvtPathConfig().Select(x => x.Guid.ToString()).Distinct().ToList();
            var equipments = pathProvider.GetPaths().Where(x => pathGuids.Contains(x.Uid)).Select(x => new Equipment()
            {
                GUID = x.Uid,
                Description = x.Description
            }).ToList();

            return Ok(equipments);
        }

        [HttpGet]
        [Route("v1/[controller]/{guid}")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(List<Equipment>), 200)]
        [EnableCors("allowAny")]
        public ActionResult<List<Equipment>> GetData(Guid guid, string token)
        {
            // An empty guid yields 404 here, while the measures endpoint answers 400 for the same
            // input.
            if (guid == Guid.Empty)
            {
                return NotFound();
            }

            // This does not check that the path has any event configuration. An unknown guid gives
            // 200 with an empty list.
            var equipments = pathProvider.GetPaths().Where(x => x.Uid == guid.ToString()).Select(x => new Equipment()
            {
                GUID = x.Uid,
                Description = x.Description
            }).ToList();

            return Ok(equipments);
        }


        [HttpGet]
        [Route("v1/[controller]/{guid}/measures")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(EventPathMeasure), 200)]
        [EnableCors("allowAny")]
        public ActionResult<EventPathMeasure> GetEventPathMeasurement(Guid guid, string token, DateTime fromDate, DateTime toDate)
        {
            if (guid == System.Guid.Empty)
            {
                return BadRequest("Invalid GUID.");
            }

            var eventConfigIds = eventPathRepository.SelectEvtPathConfig().Where(x => x.Guid == guid).Select(x => x.EventConfigId);
            var eventConfig = eventPathRepository.SelectEvtConfig().Where(x => eventConfigIds.Contains(x.EventConfigId));
            // Configs on this path that build the same key share one entry. Every key starts at
            // "0" so unmatched kinds are still reported.
            var keyedEventConfig = eventConfig.DistinctBy(MeasureKey).ToDictionary(
    MeasureKey,
    d =>
    {
        var datum = new Datum();
        datum.Key = MeasureKey(d);
        datum.Value = "0";
        return datum;
    }
);


            // Only the first path with this guid is used. Its arc ids are materialised once, and
            // Config carries this path's event configurations into the loop below.
            var pathWithArcs = pathProvider.GetPathWithArcs().Where(x => x.Guid == guid).Select(x => new
            {
                Guid = x.Guid,
                IdArcs = x.PathArcs.Select(a => a.IdArc).ToList(),
                Config = eventConfig
            }).FirstOrDefault();

            // A guid that has configurations but no path returns 404 before any events are
            // fetched.
            if (pathWithArcs == null)
            {
                return NotFound("Path not found.");
            }

            // Waits synchronously for the event list. Events with no arcs are dropped because they
            // cannot lie on the path.
            var events = synchronizerAgent.GetServerEvents().GetAwaiter().GetResult().Where(x => x.Location.Arcs.Count > 0)
                .Select(x => new
                {
                    EventCode = x.EventCode,
                    Impact = x.Impact,
                    IdArcs = x.Location.Arcs.Select(m => m.Id),
                    Type = x.Category.Type.Description,
                    SubType = x.Category.Subtype.Description,
                    Severity = x.Classification.Id
                });

            foreach (var item in events)
            {
                // An event touches the path when any path arc id, turned into text, equals one of
                // the event's arc ids.
                if (pathWithArcs.IdArcs.Any(a => item.IdArcs.Contains(a.ToString())))
                {
                    foreach (var config in pathWithArcs.Config)
                    {
                        // Type must match exactly, ignoring case. Subtype, impact and severity
                        // also accept "any" in the configuration.
                        var conditions = new List<Func<bool>>
        {
            () => CompareProperty(config.EVTTYPE, item.Type),
            () => CompareProperty(config.EVT_SUBTYPE, item.SubType, use_any: true),
            () => CompareProperty(config.IMPACT, item.Impact.ToString(), use_any: true),
            () => CompareProperty(config.SEVERITY, item.Severity.ToString(), use_any: true)
        };

                        // All stops at the first false, so later lambdas run only if the earlier
                        // ones matched.
                        if (conditions.All(c => c.Invoke()))
                        {
                            var key = MeasureKey(config);
                            // For example, config Accident/any/2/1 and an Accident event with
                            // severity 2 and impact 1 set key "Accident_any_2_1" to "1". When
                            // several events match one key, the last one's code stays in Group,
                            // and Value never returns to "0".
                            keyedEventConfig[key].Group = item.EventCode;
                            keyedEventConfig[key].Value = "1";
                        }
                    }
                }
            }

            var measures = new List<Measure>
{
    new Measure
    {
        // A single snapshot stamped with the request time in UTC, not with the time of any event.
        MeasureTimeUTC = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        Data = new List<Datum>(keyedEventConfig.Values)
    }
};

            return Ok(new EventPathMeasure() { Measures = measures });
        }

        /// <summary>
        /// The type_subtype_severity_impact key of an event configuration, e.g. "Accident_any_2_1".
        /// </summary>
        private static string MeasureKey(EvtConfig config) => $"{config.EVTTYPE}_{config.EVT_SUBTYPE}_{config.SEVERITY}_{config.IMPACT}";

        /// <summary>
        /// The comparison ignores case. With use_any, a configuration value of "any" matches every
        /// event value. A null path_config throws, while a null evt_config simply fails to match.
        /// </summary>
        private bool CompareProperty(string path_config, string evt_config, bool use_any = false)
        {
            if (!use_any)
            {
                return path_config.Equals(evt_config, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                return path_config.Equals("any", StringComparison.OrdinalIgnoreCase) || path_config.Equals(evt_config, StringComparison.OrdinalIgnoreCase);
            }
        }



    }
}
