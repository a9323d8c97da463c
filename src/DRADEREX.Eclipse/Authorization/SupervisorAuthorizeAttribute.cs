/*
 * Applies the "SupervisorPolicy" authorization policy by attribute, so the policy name is written
 * in one place.
 */
using Microsoft.AspNetCore.Authorization;

namespace DRADEREX.Eclipse.Authorization
{
    public class SupervisorAuthorizeAttribute : AuthorizeAttribute
    {
        public SupervisorAuthorizeAttribute()
        {
            Policy = "SupervisorPolicy";
        }
    }
}
