using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.UserManagerService;

namespace Braroro.Elvovia.TC.UserManagerService
{
    /// <summary>
    ///     Service program - application entry point implementation
    /// </summary>
    public static class Program
    {
        /// <summary>
        ///     Application method Main.
        /// </summary>
        public static async Task Main(string[] args)
            => await ServiceProgram.Main(DependencyFactory.Instance, args);
    }
}
