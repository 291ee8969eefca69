using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.DiversionManager;

namespace Braroro.Elvovia.TC.Omnia.DiversionManager
{
    /// <summary>
    /// Represents entry-point class and its main method
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Microservice entry method
        /// </summary>
        /// <param name="args">Arguments array</param>
        /// <returns></returns>
        public static async Task Main(string[] args) =>
            await ServiceProgram.Main(DependencyFactory.Instance, args);
    }
}
