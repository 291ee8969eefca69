/*
 * Serves HTTP endpoints that switch a diversion scenario on or off, describe the one command the
 * service accepts, and list all diversions. A posted command goes through ManageCommand. It checks
 * for exactly one SET_ACTIVE command with a boolean STATUS, then hands it to ActivateScenario or
 * DeactivateScenario. Both look up the diversion by GUID in the archive cache and refuse a change
 * that is already in place. They may open or terminate an event through the synchronizer, then
 * record the new state with the diversion agent. Validation failures pass through a local
 * BadRequest that logs the calling method's name and answers 400; exceptions in those steps become
 * a problem response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.Diversion;
using Braroro.Elvovia.TC.Libs.DataLayer.ControllerSupportedCommands;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Controller;
using Braroro.Elvovia.TC.Libs.DataModels.Diversion;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Omnia.DiversionManager.Config;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Config;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events.DataModel;
using System.Text.Json;

using OmniaServer.DataLayer.V5.Events;
using Swashbuckle.AspNetCore.Annotations;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Controllers
{
  public class DiversionsController : HostedControllerBase
  {
    /// <summary>
    /// Every dependency is required, so a null argument fails construction with
    /// ArgumentNullException rather than failing later inside a request.
    /// </summary>
    public DiversionsController(IDependencyResolver dependencyResolver, IServiceConfig serviceConfig, IGatewayConfig gatewayConfig, ISupportedCommandsAgent supportedCommandsAgent, IArchiveCache archiveCache, ISynchronizerAgent synchronizerAgent, IDiversionAgent diversionAgent)
    {
      this.dependencyResolver = dependencyResolver ?? throw new ArgumentNullException(nameof(dependencyResolver));
      this.serviceConfig = serviceConfig ?? throw new ArgumentNullException(nameof(serviceConfig));
      this.gatewayConfig = gatewayConfig ?? throw new ArgumentNullException(nameof(gatewayConfig));
      this.supportedCommandsAgent = supportedCommandsAgent ?? throw new ArgumentNullException(nameof(supportedCommandsAgent));
      this.archiveCache = archiveCache ?? throw new ArgumentNullException(nameof(archiveCache));
      this.synchronizerAgent = synchronizerAgent ?? throw new ArgumentNullException(nameof(synchronizerAgent));
      this.diversionAgent = diversionAgent ?? throw new ArgumentNullException(nameof(diversionAgent));
    }

    /******************************************************************************************/
    [SwaggerOperation(Tags = new[] { "Diversions" })]
    [EnableCors("allowAny")]
    [HttpPost]  
    [Route("api/[controller]/[action]")]
    public ActionResult CommandActivations([FromBody] CommandActivationsContainer commandActivationsContainer)
    {
      // Without a route guid, the GUID carried in the body names the diversion.
      return ManageCommand(commandActivationsContainer);
    }

    [SwaggerOperation(Tags = new[] { "Diversions" })]
    [EnableCors("allowAny")]
    [HttpPost]
    [Route("api/[controller]/{guid}/[action]")]
    public ActionResult CommandActivations(Guid guid, [FromBody] CommandActivationsContainer commandActivationsContainer)
    {
      // The route guid replaces whatever GUID the body carries before the command is processed.
      return ManageCommand(commandActivationsContainer, guid);
    }


    [HttpGet]
    [Route("api/[controller]/[action]")]
    [EnableCors("allowAny")]
    public ActionResult<IEnumerable<SupportedCommand>> SupportedCommands()
    {
      return GetSupportedCommands();
    }

    [HttpGet]
    [Route("api/[controller]/{guid}/[action]")]
    [EnableCors("allowAny")]
    public ActionResult<IEnumerable<SupportedCommand>> SupportedCommands(Guid guid)
    {
      // The guid is not used, so both SupportedCommands routes return the same list.
      return GetSupportedCommands();
    }

    /// <summary>
    /// Unlike the other endpoints, this one has no EnableCors attribute.
    /// </summary>
    [HttpGet]
    [Route("api/[controller]")]
    public ActionResult<DiversionCollection> GetDiversions()
    {
      return GetDiversionCollection();
    }

    /********************************************************************/
    private ActionResult ManageCommand(CommandActivationsContainer commandActivationsContainer, Guid? guid = null)
    {
      // Exactly one activation is accepted; an empty list and a list of two or more are both
      // rejected.
      if (commandActivationsContainer.CommandActivations.Count != 1)
      {
        return BadRequest("Only one command is possible to send");
      }

      CommandActivation commandActivation = commandActivationsContainer.CommandActivations[0];
      if (commandActivation == null)
      {
        return BadRequest("Empty command");
      }

      // The comparison is ordinal and case-sensitive, so "set_active" is rejected as unknown.
      if (commandActivation.CommandType != "SET_ACTIVE")
      {
        return BadRequest($"Unknown command: {commandActivation.CommandType}");
      }

      if (commandActivation.CommandType == "SET_ACTIVE")
      {
        // A route guid is stored in its default hyphenated string form, which is the key later
        // passed to archiveCache.GetDiversion.
        commandActivation.GUID = guid == null ? commandActivation.GUID : guid.ToString();

        // The parameter name must match "STATUS" exactly; if it appears more than once, the first
        // occurrence wins.
        CommandParameter statusParameter = commandActivation.CommandParameters.FirstOrDefault(f => f.Parameter == "STATUS");
        if (statusParameter == null)
        {
          return BadRequest($"Missing STATUS parameter in the request for Diversion: {commandActivation.GUID}");
        }

        bool status;
        // Only "true" or "false", in any letter case, is accepted.
        if (!bool.TryParse(statusParameter.Value, out status))
        {
          return BadRequest($"Invalid STATUS value {statusParameter.Value} for Diversion: {commandActivation.GUID}");
        }


        // "True" activates and "false" deactivates; each path does its own lookup and state
        // checks.
        return status ? ActivateScenario(commandActivation) : DeactivateScenario(commandActivation);
      }

      return Ok();
    }

    private ActionResult ActivateScenario(CommandActivation command)
    {
      // The bag only ever holds the one event built below; it is turned into an array for the
      // synchronizer.
      var eventCollection = new ConcurrentBag<Event>();

      Diversion diversion = archiveCache.GetDiversion(command.GUID);
      if (diversion == null)
      {
        return BadRequest($"Missing Diversion scenario: {command.GUID}");
      }

      if (diversion.IsActive)
      {
        return BadRequest($"The Diversion scenario is already active: {diversion.Description}. Event code:{diversion.EventCode}. Scenario:{diversion.ScenarioExtId}-{diversion.ScenarioDescription}");
      }

      try
      {
        // "NO-EVENT" marks that no event was opened, either because creation is switched off or
        // because nothing came back.
        string eventCode = "NO-EVENT";
        if (serviceConfig.EventHaveToCreate)
        {
          var nowDateTime = Clock.Now;
          var restCollection = new List<Event>();
          // The creator and validator names both come from the CREATORUSERNAME send parameter, and
          // the source processor comes from the SOURCE GetAll parameter. If either key is missing,
          // First throws and the catch block answers with a problem. The Uuid parameter joins the
          // diversion id and the timestamp, e.g. "(12)_" followed by the round-trip "o" format of
          // now.
          var eventDataModel = new Event
          {
            Location = new Location // Create locations
            {
              Type = "Arcs",
              Arcs = new List<ArcProperty>()
            },
            Classification = new OmniaServer.DataLayer.V3.Events.Classification
            {
              Id = serviceConfig.EventSeverity.ToString()
            },
            Category = new OmniaServer.DataLayer.V3.Events.Category
            {
              Type = new OmniaServer.DataLayer.V3.Events.Type
              {
                Id = serviceConfig.EventType,
              },
              Subtype = new OmniaServer.DataLayer.V3.Events.Subtype
              {
                Id = serviceConfig.EventSubType,
              }
            },
            CreatorUserName = gatewayConfig.EventsRest.Send.Parameters.First(p => p.Key.Equals("CREATORUSERNAME", StringComparison.InvariantCultureIgnoreCase)).Value,
            ValidatorUserName = gatewayConfig.EventsRest.Send.Parameters.First(p => p.Key.Equals("CREATORUSERNAME", StringComparison.InvariantCultureIgnoreCase)).Value,
            Description = $"{serviceConfig.EventTitleSuffix} - {diversion.Description}. {diversion.ScenarioDescription}",
            IncidentAttributes = new OmniaServer.DataLayer.V4.Events.Situation(),
            Status = new OmniaServer.DataLayer.V4.Events.Status()
            {
              Id = "A"
            },
            StartTime = new OmniaServer.DataLayer.V3.Events.StartTime { Value = nowDateTime },
            UpdateTime = new OmniaServer.DataLayer.V3.Events.UpdateTime { Value = nowDateTime },
            Parameters = new List<OmniaServer.DataLayer.V3.Events.Parameter> { new OmniaServer.DataLayer.V3.Events.Parameter("Uuid", $"({diversion.DiversionId})_{nowDateTime:o}") },
            Source = new OmniaServer.DataLayer.V3.Events.Source
            {
              Processor = gatewayConfig.EventsRest.GetAll.Parameters.First(p => p.Key.Equals("SOURCE", StringComparison.InvariantCultureIgnoreCase)).Value,
              Delegate = "Unassigned"
            },

          };

          // Add Lat Lon
          eventDataModel.Location.Arcs.Add(new ArcProperty { Id = diversion.PathList[0].ArcList[0].ArcId.ToString().Trim() });
          // The first arc of the first path places the event; an empty path or arc list throws and
          // ends in the catch block.
          eventDataModel.Location.X = diversion.PathList[0].ArcList[0].ArcX;
          eventDataModel.Location.Y = diversion.PathList[0].ArcList[0].ArcY;


          Logger.Debug("Opening event " + eventDataModel.Uuid);
          eventCollection.Add(eventDataModel);
          if (eventCollection.Any())
          {
            // The event code comes from the NewEvent of the first result returned by AddOrUpdate.
            eventCode = synchronizerAgent.AddOrUpdate(eventCollection.ToArray())[0].NewEvent.EventCode;
          }
        }

        // The code is set before SetActive, so without an event the agent receives "NO-EVENT". It
        // is cleared to an empty string on this object only after that call.
        diversion.EventCode = eventCode;
        diversionAgent.SetActive(diversion);
        if (eventCode == "NO-EVENT")
        {
          diversion.EventCode = "";
        }
        // The active flag is set only after SetActive returns, so the diversion passed to the
        // agent still carries its previous IsActive value.
        diversion.IsActive = true;
      }
      catch (Exception ex)
      {
        string errorMessage = $"ActivateScenario(). Exception: {ex.Message}";
        Logger.Warn(errorMessage);
        return Problem(errorMessage, null);
      }

      return Ok();
    }

    private ActionResult DeactivateScenario(CommandActivation command)
    {
      Diversion diversion = archiveCache.GetDiversion(command.GUID);

      if (diversion == null)
      {
        return BadRequest($"Missing Diversion scenario: {command.GUID}");
      }

      if (diversion.IsActive == false)
      {
        return BadRequest($"Diversion scenario NOT Active: {diversion.Description}. Scenario:{diversion.ScenarioExtId}-{diversion.ScenarioDescription}");
      }

      try
      {
        // An event is terminated only when a code was recorded. An empty code, as left by
        // activation without an event, skips the synchronizer.
        if (diversion.EventCode != null && diversion.EventCode != "")
        {
          EventTerminateOrCloseRequest eventTerminateOrCloseRequest = new EventTerminateOrCloseRequest(diversion.EventCode, null);
          if (eventTerminateOrCloseRequest != null)
          {
            synchronizerAgent.Terminate(new[] { eventTerminateOrCloseRequest });
          }
        }
        // The code is cleared before SetActive, and IsActive is set to false only after that call
        // succeeds, the same order as activation.
        diversion.EventCode = "";
        diversionAgent.SetActive(diversion);
        diversion.IsActive = false;
      }
      catch (Exception ex)
      {
        string errorMessage = $"Exception: {ex.Message}";
        Logger.Warn(errorMessage);
        return Problem(errorMessage, null);
      }

      return Ok();
    }
    /********************************************************************/
    /********************************************************************/
    private ActionResult BadRequest(string msg)
    {
      // Frame 1 is the method that called BadRequest, such as ManageCommand or ActivateScenario,
      // so its name is put at the front of the logged message.
      var st = new StackTrace();
      var sf = st.GetFrame(1);
      string callingMethodName = sf.GetMethod().Name;

      msg = $"Bad request. {callingMethodName}(). {msg}";
      Logger.Warn(msg);

      // Calls with a string inside this class resolve to this method instead of the base
      // BadRequest overloads, so every rejection is logged and sent as a problem with status 400.
      return Problem(msg, null, 400);
    }
    /********************************************************************/
    private ActionResult<DiversionCollection> GetDiversionCollection()
    {
      var diversionCollection = new DiversionCollection();
      // On success the whole list is returned, possibly empty.
      try
      {
        // On failure, the warning is logged and a server-error problem is answered.
        diversionCollection.Items = archiveCache.GetAllDiversions().ToList();
      }
      catch (Exception ex)
      {
        Logger.Warn($"GetDiversionCollection(). Exception: {ex.Message}");
        // Problem with no status code given answers with a server error.
        return Problem($"GetDiversionCollection(). Exception: {ex.Message}");
      }

      return diversionCollection;
    }

    /********************************************************************/
    private static readonly JsonSerializerOptions serializerOptions = new JsonSerializerOptions
    {
      PropertyNamingPolicy = null,
      DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /********************************************************************/
    private ActionResult<IEnumerable<SupportedCommand>> GetSupportedCommands()
    {
      // The single advertised command mirrors what ManageCommand accepts: SET_ACTIVE with a STATUS
      // whose values are the strings "false" and "true", which bool.TryParse reads.
      var supportedCommands = new List<SupportedCommand>();
      var scenarioCommand = new SupportedCommand
      {
        CommandType = "SET_ACTIVE"
      };

      var paramDesc = new SupportedCommandParameter
      {
        Parameter = "STATUS",
        ParameterType = "BOOLEAN"
      };

      paramDesc.SupportedValues.Add(new SupportedValue { Detail = "Desactivate", Value = "false" });
      paramDesc.SupportedValues.Add(new SupportedValue { Detail = "Activate", Value = "true" });

      scenarioCommand.SupportedCommandParameters.Add(paramDesc);

      supportedCommands.Add(scenarioCommand);

      // The options keep property names exactly as declared and leave out properties whose value
      // is null.
      return Json(supportedCommands, serializerOptions);
    }


    /********************************************************************/
    private readonly IDependencyResolver dependencyResolver;
    private readonly IServiceConfig serviceConfig;
    private readonly IGatewayConfig gatewayConfig;
    private readonly ISupportedCommandsAgent supportedCommandsAgent;
    /// <summary>
    /// Diversions are looked up here by GUID string for each command and read as a whole list for
    /// GetDiversions.
    /// </summary>
    private readonly IArchiveCache archiveCache;
    /// <summary>
    /// Opens events when a diversion is activated and terminates them by event code when it is
    /// deactivated.
    /// </summary>
    private readonly ISynchronizerAgent synchronizerAgent;
    /// <summary>
    /// Records each activation and deactivation through SetActive.
    /// </summary>
    private readonly IDiversionAgent diversionAgent;
  }
}
