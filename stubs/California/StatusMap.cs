// Stand-in for Braroro.Elvovia.TC.Libs.StatusMap (the in-memory map of the field assets) and its registration in the
// Omnia data layer: the assets are loaded once from the "Assets" section of the sample data file (StubData:File).
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Stubs;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMap
    {
        IAssetMap Asset { get; }
    }

    public interface IAssetMap
    {
        IEnumerable<Asset> GetAll(AssetType type);
    }

    public sealed class StatusMap : IStatusMap, IAssetMap
    {
        private readonly MemoryStore<int, Asset> assets = new MemoryStore<int, Asset>();

        public StatusMap(StubDataFile data)
        {
            foreach (var asset in data.Read<List<Asset>>("Assets") ?? new List<Asset>())
            {
                this.assets.Set(asset.Id, asset);
            }

            Logger.Info($"Status map stand-in: {this.assets.Values.Count} assets loaded from the sample data.");
        }

        public IAssetMap Asset => this;

        public IEnumerable<Asset> GetAll(AssetType type) => this.assets.Values.Where(a => a.Type == type).OrderBy(a => a.Id).ToList();
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia
{
    public static partial class DataLayerOmniaRegistration
    {
        static partial void RegisterStatusMap(DependencyFactoryBase factory)
            => factory.Services.TryAddSingleton<IStatusMap, StatusMap.StatusMap>();
    }
}
