/*
 * The entry point hands the DependencyFactory instance to the shared service host and waits until
 * the host ends.
 */
using System;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.MicroserviceBase;

namespace Braroro.Elvovia.TC.Omnia.ServiceTemplate
{
    public static class Program
    {
        public static async Task Main()
        {
            await ServiceProgram.Main(DependencyFactory.Instance);
        }
    }
}
