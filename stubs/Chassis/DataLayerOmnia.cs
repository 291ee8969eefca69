// Stand-in for the registration of Braroro.Elvovia.TC.Libs.DataLayer.Omnia: the agents of the Omnia database.
// The database is a server that can't be had; each part's agents keep their tables in memory (see their files),
// and each part's file fills in its own registration below.
using Braroro.Elvovia.Libs.DependencyInjection;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia
{
    public static partial class DataLayerOmniaRegistration
    {
        public static DependencyFactoryBase UseDataLayerOmnia(this DependencyFactoryBase factory)
        {
            RegisterUsers(factory);
            RegisterDiversion(factory);
            RegisterEventPath(factory);
            RegisterStatusMap(factory);
            return factory;
        }

        static partial void RegisterUsers(DependencyFactoryBase factory);

        static partial void RegisterDiversion(DependencyFactoryBase factory);

        static partial void RegisterEventPath(DependencyFactoryBase factory);

        static partial void RegisterStatusMap(DependencyFactoryBase factory);
    }
}
