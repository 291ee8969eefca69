/*
 * Publishes diversions as a DATEX II situation publication over HTTP POST. The Events action picks
 * the diversions, taking either one by id from the archive cache or the active ones reported by
 * the diversion agent and matched to the cache by guid. It then hands them to
 * BuildSituationPublication, which adds the exchange header and calls BuildDiversionSituations.
 * That method turns each diversion into one situation holding a single rerouting record, using
 * BuildPathItinerary, BuildArcLinear and BuildXmlDocumentComplianceExtension for the routes. Any
 * exception along the way is logged and answered with 400.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.TC.Libs.DataLayer.Diversion;
using Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3;
using Braroro.Elvovia.TC.Libs.DataModels.Diversion;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Omnia.DiversionManager.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Clock = Braroro.Elvovia.TC.Libs.Abstractions.Clock;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager.Controllers
{
  public class EventsController : HostedControllerBase
  {
    #region prop

    private readonly IArchiveCache archiveCache;

    private readonly IDiversionAgent diversionAgent;

    #endregion

    #region ctor

    public EventsController(
      IArchiveCache archiveCache,
      IDiversionAgent diversionAgent)
    {
      this.archiveCache = archiveCache;
      this.diversionAgent = diversionAgent;
    }

    #endregion

    /// <summary>
    /// A null body or a body without DiversionId selects the active-diversions branch instead of a
    /// single lookup.
    /// </summary>
    [EnableCors("allowAny")]
    [HttpPost]
    [Route("[controller]/[action]")]
    public ActionResult<D2LogicalModel> Events([FromBody] EventsQuery query)
    {
      try
      {
        var diversions = new List<Libs.DataModels.Diversion.Diversion>();

        // An unknown id throws KeyNotFoundException, which ends in 400.
        if (query != null && query.DiversionId.HasValue)
          diversions.Add(archiveCache.GetDiversion(query.DiversionId.Value) ?? throw new KeyNotFoundException($"Unknown diversion: {query.DiversionId}"));
        else
        {
          var diversionInfos = diversionAgent.SelectActive().ToList();

          foreach (var diversionInfo in diversionInfos)
          {
            // Only diversions that have an activation date are published, since that date is
            // copied onto the cached diversion and feeds the situation id and record times.
            if (!diversionInfo.LastActivationDate.HasValue)
              continue;

            var diversion = archiveCache.GetDiversion(diversionInfo.Guid);

            // A diversion the archive has not loaded yet is left out. The first path becomes the
            // main route and the rest become alternatives, so at least one alternative is required.
            if (diversion == null || diversion.PathList == null || diversion.PathList.Count < 2)
              continue; // Diversions con meno di 2 path non vanno considerati

            // The cache returns the stored object itself, so this assignment also changes the
            // diversion held in the archive cache.
            diversion.LastActivationDate = diversionInfo.LastActivationDate;
            diversions.Add(diversion);
          }
        }

        var d2LogicalModel = BuildSituationPublication(diversions);

        return Ok(d2LogicalModel);
      }
      catch (Exception e)
      {
        // Every failure, whether from the lookup, the agent or the building steps, is logged here
        // and answered with a bare 400 and no payload.
        Logger.Error(e);

        return BadRequest();
      }
    }

    private D2LogicalModel BuildSituationPublication(IEnumerable<Libs.DataModels.Diversion.Diversion> diversions)
    {
      var d2LogicalModel = new D2LogicalModel();
      var currentUICulture = CultureInfo.CurrentUICulture;
      // The return value is ignored: when the parent culture name matches no CountryEnum member
      // (ignoring case), country keeps the enum's default value. The country is reused for both
      // the supplier and the creator identifier.
      Enum.TryParse(currentUICulture.Parent.Name, true, out CountryEnum country);

      d2LogicalModel.exchange = new Exchange
      {
        supplierIdentification = new InternationalIdentifier
        {
          country = country,
          nationalIdentifier = currentUICulture.Name
        },
        clientIdentification = "DiversionManager"
      };

      d2LogicalModel.payloadPublication = new SituationPublication
      {
        publicationTime = Clock.Now,
        publicationCreator = new InternationalIdentifier
        {
          country = country,
          nationalIdentifier = "DiversionManager"
        },
        situation = BuildDiversionSituations(diversions).ToArray()
      };

      return d2LogicalModel;
    }

    private IReadOnlyList<Situation> BuildDiversionSituations(IEnumerable<Libs.DataModels.Diversion.Diversion> diversions)
    {
      var situations = new List<Situation>();

      foreach (var diversion in diversions)
      {
        var situation = new Situation
        {
          id = $"{diversion.DiversionId}_{diversion.ScenarioExtId}_{(diversion.LastActivationDate ?? Clock.Now).Ticks}",
          version = "1",
          headerInformation = new HeaderInformation
          {
            confidentiality = ConfidentialityValueEnum.noRestriction,
            informationStatus = InformationStatusEnum.real
          }
        };

        // The rerouting record reuses the situation id. Its creation time and version time fall
        // back to Clock.Now in the same way as the id.
        var reroutingManagement = new ReroutingManagement
        {
          id = situation.id,
          situationRecordCreationTime = diversion.LastActivationDate ?? Clock.Now,
          situationRecordVersionTime = diversion.LastActivationDate ?? Clock.Now,
          version = "1",
          severity = SeverityEnum.medium,
          severitySpecified = true
        };

        // The first path in PathList becomes the main route stored in groupOfLocations; an empty
        // PathList makes First throw, which ends in 400.
        var primaryDiversionRoute = new ItineraryByIndexedLocations
        {
          locationContainedInItinerary = BuildPathItinerary(diversion.PathList.First()),
          itineraryExtension = new _ExtensionType
          {
            Any = new XmlElement[]
            {
              BuildXmlDocumentComplianceExtension(diversion.PathList.First().Compliance / 100.0)
            }
          }
        };

        reroutingManagement.groupOfLocations = primaryDiversionRoute;

        var alternativeDiversionRoutes = new List<Itinerary>();

        // Every path after the first becomes an alternative route in list order, so three paths
        // give one main route and two alternatives.
        foreach (var path in diversion.PathList.Skip(1))
        {
          var alternativeRoute = new ItineraryByIndexedLocations
          {
            locationContainedInItinerary = BuildPathItinerary(path),
            itineraryExtension = new _ExtensionType
            {
              Any = new XmlElement[]
              {
                BuildXmlDocumentComplianceExtension(path.Compliance / 100.0)
              }
            }
          };

          alternativeDiversionRoutes.Add(alternativeRoute);
        }

        reroutingManagement.alternativeRoute = alternativeDiversionRoutes.ToArray();

        situation.situationRecord = new[]
        {
          reroutingManagement
        };

        situations.Add(situation);
      }

      return situations;
    }

    /// <summary>
    /// Builds the compliance extension as an XML text, parses it and returns the root element. This
    /// lets the value be placed in the schema's open extension slot, which takes raw XmlElements.
    /// </summary>
    private XmlElement BuildXmlDocumentComplianceExtension(double compliance)
    {
      var xmlString = @"
		            <itineraryWithCompliance xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns=""http://datex2.eu/schema/2/2_0"">
				            <compliance>" + compliance.ToString("0.00", CultureInfo.InvariantCulture) + @"</compliance>
		            </itineraryWithCompliance>
            ";

      var xmlDoc = new XmlDocument();
      xmlDoc.LoadXml(xmlString);

      return xmlDoc.DocumentElement;
    }

    private _LocationContainedInItinerary[] BuildPathItinerary(Libs.DataModels.Diversion.Path path)
    {
      var result = new List<_LocationContainedInItinerary>();
      // Arcs are ordered by their own Index rather than list order, and each output index is Index
      // + 1. For example, arcs with Index 2, 0, 1 come out as 0, 1, 2 with indexes 1, 2, 3.
      var pathArcsByIndex = path.ArcList.OrderBy(a => a.Index);

      foreach (var arc in pathArcsByIndex)
      {
        var itineraryLocation = new _LocationContainedInItinerary
        {
          location = BuildArcLinear(arc),
          index = arc.Index + 1
        };

        result.Add(itineraryLocation);
      }

      return result.ToArray();
    }

    /// <summary>
    /// Each arc maps to a linear location that holds only the arc's external id, written as the
    /// road number.
    /// </summary>
    private global::Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3.Linear BuildArcLinear(Arc arc)
    {
      var linear = new global::Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3.Linear();

      var linearElement = new LinearElement
      {
        roadNumber = arc.ArcExternalId
      };

      var linearWithinLinearElement = new LinearWithinLinearElement
      {
        linearElement = linearElement,
        directionRelativeOnLinearSection = LinearReferencingDirectionEnum.bothWays,
        directionRelativeOnLinearSectionSpecified = true
      };

      linear.linearWithinLinearElement = linearWithinLinearElement;

      return linear;
    }
  }

  /// <summary>
  /// Request body for Events; a null DiversionId asks for all active diversions.
  /// </summary>
  public class EventsQuery
  {
    public int? DiversionId { get; set; }
  }
}
