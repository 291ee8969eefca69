namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Data
{
    /// <summary>
    /// A pair of adjacent stations and the three limits of the California algorithm; an incident needs all three
    /// values to reach their limits.
    /// </summary>
    public class Threshold
    {
        public int UpstreamStationID { get; set; }
        public int DownstreamStationID { get; set; }

        /// <summary>Limit of OCC(up) - OCC(down), in occupancy percentage points.</summary>
        public double OCCDF { get; set; }

        /// <summary>Limit of OCCDF / OCC(up).</summary>
        public double OCCRDF { get; set; }

        /// <summary>Limit of the relative drop of the downstream occupancy since the previous run.</summary>
        public double DOCCTD { get; set; }
    }
}
