/*
 * A longitude/latitude point fixed at construction, with an exact coordinate comparison and a text
 * form.
 */
using System.Globalization;

namespace Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel
{
    public class Node
    {
        public Node(double lng, double lat)
        {
            this.Lng = lng;
            this.Lat = lat;
        }

        public double Lng { get; private set; }
        public double Lat { get; private set; }

        public bool AreCoordinateEquals(Node other)
        {
            // Uses exact double equality, so points that differ only by rounding are unequal; null
            // gives false.
            return (other is Node n)
                     ? ((Lng == n.Lng) && (Lat == n.Lat))
                     : false;
        }

        public string NodeToString()
        {
            // Latitude comes first, so Lat 45.5 and Lng 9.2 give "45.5,9.2". Invariant culture
            // keeps the dot as the decimal separator.
            return $"{Lat.ToString(CultureInfo.InvariantCulture)},{Lng.ToString(CultureInfo.InvariantCulture)}";
        }
    }
}
