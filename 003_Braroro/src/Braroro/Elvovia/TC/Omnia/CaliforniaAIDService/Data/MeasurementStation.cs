namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService.Data
{
    /// <summary>
    /// A configured measurement station and its position (X longitude, Y latitude).
    /// </summary>
    public class MeasurementStation
    {
        public int MeasurementStationID { get; set; }
        public double GeoLocationX { get; set; }
        public double GeoLocationY { get; set; }
    }
}
