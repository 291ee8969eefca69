/*
 * Hands out the configured paths and their arcs from the data layer. Each public method builds its
 * list through Cached, which keeps it in the shared memory cache under a fixed key with an
 * absolute expiry, or reads the data layer on every call when the duration is 0 or less. Both
 * lists start from SelectPaths, which applies the path id filter. The arc list also drops the
 * ignored arcs and groups the rest by path id. The keys do not include the filter or the ignored
 * arcs, so a change to either shows only once the cached entry expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.EventPathSolver;
using Braroro.Elvovia.TC.Omnia.EventPathSolver.DataModel;
using Braroro.Elvovia.TC.Omnia.ServiceTemplate.Config;

namespace Braroro.Elvovia.TC.Omnia.EventPathSolver.BusinessLogic
{
    /// <summary>
    /// Paths from the data layer, kept in the shared cache for PathsCacheDurationMinutes (not cached when it is
    /// 0 or less), limited to PathIdsFilter when it holds ids and without the arcs in IgnoredArcsIds.
    /// </summary>
    public class PathProvider : IPathProvider
    {
        /// <summary>
        /// The two lists are cached separately and created at different moments, so they can expire
        /// at different times.
        /// </summary>
        private const string PathsKey = "EventPathSolver.Paths";
        private const string PathsWithArcsKey = "EventPathSolver.PathsWithArcs";

        private readonly IEventPathAgent eventPathAgent;
        private readonly IMemoryCache cache;
        private readonly IServiceConfig config;

        public PathProvider(IEventPathAgent eventPathAgent, IMemoryCache cache, IServiceConfig config)
        {
            this.eventPathAgent = eventPathAgent;
            this.cache = cache;
            this.config = config;
        }

        public List<PathInfo> GetPaths()
        {
            return Cached(PathsKey, () => SelectPaths().Select(p => new PathInfo
            {
                Id = p.Id,
                Uid = p.Guid.ToString(),
                Description = p.Description
            }).ToList());
        }

        public List<PathWithArcs> GetPathWithArcs()
        {
            return Cached(PathsWithArcsKey, () =>
            {
                // A null IgnoredArcsIds ignores no arc.
                var ignoredArcs = new HashSet<long>(config.IgnoredArcsIds ?? Enumerable.Empty<long>());
                // A lookup gives an empty sequence for a missing key, so a path with no arcs still
                // appears, with an empty PathArcs list.
                var arcsByPath = eventPathAgent.SelectPathArcs().Where(a => !ignoredArcs.Contains(a.IdArc)).ToLookup(a => a.PathId);
                return SelectPaths().Select(p => new PathWithArcs
                {
                    Guid = p.Guid,
                    PathArcs = arcsByPath[p.Id].Select(a => new PathArc { IdArc = a.IdArc }).ToList()
                }).ToList();
            });
        }

        private IEnumerable<PathRow> SelectPaths()
        {
            var pathIds = new HashSet<long>(config.PathIdsFilter ?? Enumerable.Empty<long>());
            // A null or empty filter lets every path through; a filter of {2, 5} keeps only paths
            // 2 and 5.
            return eventPathAgent.SelectPaths().Where(p => pathIds.Count == 0 || pathIds.Contains(p.Id));
        }

        private List<T> Cached<T>(string key, Func<List<T>> read)
        {
            // With caching off, every call reads the data layer again and nothing is logged.
            if (config.PathsCacheDurationMinutes <= 0)
            {
                return read();
            }

            return cache.GetOrCreate(key, entry =>
            {
                // The expiry is absolute: with 5 the list is read again on the first use after 5
                // minutes from its creation, however often it is used meanwhile. Callers get the
                // cached List instance itself.
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(config.PathsCacheDurationMinutes);
                var items = read();
                Logger.Debug($"PathProvider - {items.Count} {key} read from the data layer");
                return items;
            });
        }
    }
}
