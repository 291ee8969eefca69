/*
 * Entry point: passes the shared DependencyFactory instance to the chassis ServiceProgram.Main and
 * awaits it.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.MeasurementExtension;

namespace Braroro.Elvovia.TC.Omnia.CaliforniaAIDService;

public static class Program
{
    public static async Task Main()
    {
        await ServiceProgram.Main(DependencyFactory.Instance);
    }
}
