// Stand-in for Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3: the DATEX II 2.3 classes and enums a situation
// publication of rerouting records is built from, serialized by XmlSerializer in the DATEX II namespace (and, for
// JSON, with their concrete types' members).
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Braroro.Elvovia.TC.Libs.DataModels.Datex.V2_3
{
    internal static class Datex
    {
        public const string Namespace = "http://datex2.eu/schema/2/2_0";
    }

    [XmlRoot("d2LogicalModel", Namespace = Datex.Namespace)]
    [XmlType(Namespace = Datex.Namespace)]
    public class D2LogicalModel
    {
        public Exchange exchange { get; set; }

        public PayloadPublication payloadPublication { get; set; }

        [XmlAttribute]
        public string modelBaseVersion { get; set; } = "2";
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class Exchange
    {
        public string clientIdentification { get; set; }

        public InternationalIdentifier supplierIdentification { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class InternationalIdentifier
    {
        public CountryEnum country { get; set; }

        public string nationalIdentifier { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    [XmlInclude(typeof(SituationPublication))]
    [JsonDerivedType(typeof(SituationPublication))]
    public abstract class PayloadPublication
    {
        public DateTime publicationTime { get; set; }

        public InternationalIdentifier publicationCreator { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class SituationPublication : PayloadPublication
    {
        [XmlElement("situation")]
        public Situation[] situation { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class Situation
    {
        public HeaderInformation headerInformation { get; set; }

        [XmlElement("situationRecord")]
        public SituationRecord[] situationRecord { get; set; }

        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string version { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class HeaderInformation
    {
        public ConfidentialityValueEnum confidentiality { get; set; }

        public InformationStatusEnum informationStatus { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    [XmlInclude(typeof(ReroutingManagement))]
    [JsonDerivedType(typeof(ReroutingManagement))]
    public abstract class SituationRecord
    {
        public DateTime situationRecordCreationTime { get; set; }

        public DateTime situationRecordVersionTime { get; set; }

        public SeverityEnum severity { get; set; }

        [XmlIgnore]
        public bool severitySpecified { get; set; }

        public GroupOfLocations groupOfLocations { get; set; }

        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string version { get; set; }
    }

    /// <summary>A rerouting operator action; its alternative routes follow the main one (groupOfLocations).</summary>
    [XmlType(Namespace = Datex.Namespace)]
    public class ReroutingManagement : SituationRecord
    {
        [XmlElement("alternativeRoute")]
        public Itinerary[] alternativeRoute { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    [XmlInclude(typeof(ItineraryByIndexedLocations))]
    [XmlInclude(typeof(Linear))]
    [JsonDerivedType(typeof(ItineraryByIndexedLocations))]
    [JsonDerivedType(typeof(Linear))]
    public abstract class GroupOfLocations
    {
    }

    [XmlType(Namespace = Datex.Namespace)]
    [JsonDerivedType(typeof(ItineraryByIndexedLocations))]
    public abstract class Itinerary : GroupOfLocations
    {
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class ItineraryByIndexedLocations : Itinerary
    {
        [XmlElement("locationContainedInItinerary")]
        public _LocationContainedInItinerary[] locationContainedInItinerary { get; set; }

        public _ExtensionType itineraryExtension { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class _LocationContainedInItinerary
    {
        public Location location { get; set; }

        [XmlAttribute]
        public int index { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    [JsonDerivedType(typeof(Linear))]
    public abstract class Location : GroupOfLocations
    {
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class Linear : Location
    {
        public LinearWithinLinearElement linearWithinLinearElement { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class LinearWithinLinearElement
    {
        public LinearReferencingDirectionEnum directionRelativeOnLinearSection { get; set; }

        [XmlIgnore]
        public bool directionRelativeOnLinearSectionSpecified { get; set; }

        public LinearElement linearElement { get; set; }
    }

    [XmlType(Namespace = Datex.Namespace)]
    public class LinearElement
    {
        public string roadNumber { get; set; }
    }

    /// <summary>Extension point: elements of other schemas, kept as they are (in JSON, as their XML text).</summary>
    [XmlType(Namespace = Datex.Namespace)]
    public class _ExtensionType
    {
        [XmlAnyElement]
        [JsonConverter(typeof(OuterXmlConverter))]
        public XmlElement[] Any { get; set; }
    }

    internal sealed class OuterXmlConverter : JsonConverter<XmlElement[]>
    {
        public override XmlElement[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, XmlElement[] value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var element in value)
            {
                writer.WriteStringValue(element.OuterXml);
            }

            writer.WriteEndArray();
        }
    }

    public enum CountryEnum { at, be, bg, ch, cs, cy, cz, de, dk, ee, es, fi, fo, fr, gb, gg, gi, gr, hr, hu, ie, im, @is, it, je, li, lt, lu, lv, ma, mc, mk, mt, nl, no, pl, pt, ro, se, si, sk, sm, tr, va, other }

    public enum ConfidentialityValueEnum { internalUse, noRestriction, restrictedToAuthorities, restrictedToAuthoritiesAndTrafficOperators, restrictedToAuthoritiesTrafficOperatorsAndPublishers, restrictedToAuthoritiesTrafficOperatorsAndVms }

    public enum InformationStatusEnum { real, securityExercise, technicalExercise, test }

    public enum SeverityEnum { highest, high, medium, low, lowest, none, unknown }

    public enum LinearReferencingDirectionEnum { aligned, bothWays, opposite, unknown }
}
