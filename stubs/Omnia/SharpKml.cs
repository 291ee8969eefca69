// Stand-in for Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml (KML spatial-reference support). The services only
// call its registration and use nothing it would register, so the registration adds nothing.
using Braroro.Elvovia.Libs.DependencyInjection;

namespace Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml
{
    public static class SpatialReferenceSharpKmlRegistration
    {
        public static DependencyFactoryBase UseSpatialReferenceSharpKml(this DependencyFactoryBase factory) => factory;
    }
}
