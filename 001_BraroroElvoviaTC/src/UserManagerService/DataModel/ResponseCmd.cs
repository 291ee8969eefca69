/*
 * Base for response commands such as RejectedCmd, naming the request and the user by id.
 */
namespace Braroro.Elvovia.TC.UserManagerService.DataModel
{
    public class ResponseCmd
    {
        public int RequestId { get; set; }
        public int UserId{ get; set; }
    }
}
