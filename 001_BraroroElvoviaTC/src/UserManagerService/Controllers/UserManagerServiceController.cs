/*
 * Exposes three JSON POST endpoints that pass role-assignment request, acceptance and rejection
 * commands to the injected IUserRoleManager and return its boolean result; the controller keeps no
 * state beyond that manager reference.
 */
namespace UserManagerService.Controllers
{
    using Microsoft.AspNetCore.Cors;
    using Microsoft.AspNetCore.Mvc;
    using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
    using Braroro.Elvovia.TC.UserManagerService;
    using Braroro.Elvovia.TC.UserManagerService.DataModel;

    public class UserManagerServiceController : HostedControllerBase
    {
        private readonly IUserRoleManager userRoleManager;

        public UserManagerServiceController(IUserRoleManager userRoleManager)
        {
            this.userRoleManager = userRoleManager;
        }

        /// <summary>
        /// Routes resolve from the class and method names, for example
        /// api/UserManagerService/RequestAssignRoles, and each action takes the command type for
        /// its step.
        /// </summary>
        [HttpPost]
        [Route("api/[controller]/[action]")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), 200)]
        [EnableCors("allowAny")]
        public ActionResult<bool> RequestAssignRoles([FromBody] RequestCmd cmd)
        {
            // Whatever the manager returns, true or false, becomes the body of a 200 response.
            return this.userRoleManager.RequestAssignRoles(cmd);
        }

        [HttpPost]
        [Route("api/[controller]/[action]")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), 200)]
        [EnableCors("allowAny")]
        public ActionResult<bool> AcceptAssignedRoles([FromBody] AcceptedCmd cmd)
        {
            return this.userRoleManager.AcceptAssignedRoles(cmd);
        }


        [HttpPost]
        [Route("api/[controller]/[action]")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(bool), 200)]
        [EnableCors("allowAny")]
        public ActionResult<bool> RejectAssignedRoles([FromBody] RejectedCmd cmd)
        {
            return this.userRoleManager.RejectAssignedRoles(cmd);
        }
    }
}
