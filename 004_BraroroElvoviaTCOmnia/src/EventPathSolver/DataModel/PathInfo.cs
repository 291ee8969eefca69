using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel
{
    /// <summary>
    /// A path as listed: Uid is the string form of the path's Guid.
    /// </summary>
    public class PathInfo
    {
        public long Id { get; set; }

        public string Uid { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A path with the arcs it runs over, in their stored order.
    /// </summary>
    public class PathWithArcs
    {
        public Guid Guid { get; set; }

        public List<PathArc> PathArcs { get; set; } = new List<PathArc>();
    }

    public class PathArc
    {
        public long IdArc { get; set; }
    }
}
