namespace Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel
{
    public class SupportedMeasure
    {
        /// <summary>
        /// type_subtype_severity_impact of an event configuration.
        /// </summary>
        public string MeasureType { get; set; }

        public string UnitOfMeasure { get; set; }
    }
}
