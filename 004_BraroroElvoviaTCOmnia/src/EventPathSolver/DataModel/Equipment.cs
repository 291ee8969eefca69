/*
 * A plain data holder for one piece of equipment, filled either property by property or through
 * the full constructor. EventPathController builds instances with only GUID and Description set,
 * so the other properties stay null or zero.
 */
namespace Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel
{
    public class Equipment
    {

        public Equipment() { }
        /// <summary>
        /// Copies each argument into the matching property with no checks, so null strings stay
        /// null.
        /// </summary>
        public Equipment(int subsystem, string guid, string code, string description, string type, string model, string uri, string status, string lastUpdateTimeUTC)
        {
            Subsystem = subsystem;
            GUID = guid;
            Code = code;
            Description = description;
            Type = type;
            Model = model;
            Uri = uri;
            Status = status;
            LastUpdateTimeUTC = lastUpdateTimeUTC;
        }

        public int Subsystem { get; set; }

        public string GUID { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public string Model { get; set; }

        public string Uri { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// This is text rather than a DateTime, so its format is whatever the caller supplies.
        /// </summary>
        public string LastUpdateTimeUTC { get; set; }
    }
}
