/*
 * Exposes three JSON POST endpoints that pass a device-area request, acceptance or rejection
 * command straight to the injected IDeviceAreaManager and return its boolean outcome as the
 * response body; the controller does no validation and holds no state of its own.
 */
namespace UserManagerService.Controllers
{
    using Microsoft.AspNetCore.Cors;
    using Microsoft.AspNetCore.Mvc;
    using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
    using Braroro.Elvovia.TC.UserManagerService;
    using Braroro.Elvovia.TC.UserManagerService.DataModel;

    public class DeviceManagerServiceController : HostedControllerBase
    {
        private readonly IDeviceAreaManager deviceAreaManager;

        public DeviceManagerServiceController(IDeviceAreaManager deviceAreaManager)
        {
            this.deviceAreaManager = deviceAreaManager;
        }

        /// <summary>
        /// The [controller] and [action] tokens resolve to
        /// api/DeviceManagerService/RequestAssignDevice, and the other two actions follow the same
        /// pattern with their own method names.
        /// </summary>
        [HttpPost]
        [Route("api/[controller]/[action]")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), 200)]
        [EnableCors("allowAny")]
        public ActionResult<bool> RequestAssignDevice([FromBody] RequestCmd cmd)
        {
            // The bool converts implicitly to ActionResult<bool>, so a false result is still sent
            // with status 200.
            return this.deviceAreaManager.RequestAssignDevice(cmd);
        }

        [HttpPost]
        [Route("api/[controller]/[action]")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), 200)]
        [EnableCors("allowAny")]
        public ActionResult<bool> AcceptAssignedDevice([FromBody] AcceptedCmd cmd)
        {
            return this.deviceAreaManager.AcceptAssignedDevice(cmd);
        }


        [HttpPost]
        [Route("api/[controller]/[action]")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), 200)]
        [EnableCors("allowAny")]
        public ActionResult<bool> RejectAssignedDevice([FromBody] RejectedCmd cmd)
        {
            return this.deviceAreaManager.RejectAssignedDevice(cmd);
        }
    }
}
