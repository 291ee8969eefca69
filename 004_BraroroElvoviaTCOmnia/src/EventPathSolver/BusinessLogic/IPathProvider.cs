using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel;

namespace Braroro.Elvovia.TC.Omnia.EventPathSolver.BusinessLogic
{
    public interface IPathProvider
    {
        /// <summary>
        /// The paths, with Uid and Description.
        /// </summary>
        List<PathInfo> GetPaths();

        /// <summary>
        /// Each path's Guid with its arcs, less the ignored arcs.
        /// </summary>
        List<PathWithArcs> GetPathWithArcs();
    }
}
