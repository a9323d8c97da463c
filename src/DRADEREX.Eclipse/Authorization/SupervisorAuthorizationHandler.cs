/*
 * Decides whether a request meets the supervisor requirement. An authenticated user always passes.
 * When the requirement's flags allow it, any GET request or any request from a loopback address
 * also passes. The handler only ever signals success; when no branch matches, it leaves the
 * requirement unmet for the policy to reject.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace DRADEREX.Eclipse.Authorization
{
    /// <summary>
    /// Grants <see cref="SupervisorAuthorizationRequirement"/> to a caller authenticated by the
    /// Supervisor's key, and to GET or loopback callers where the requirement allows them.
    /// </summary>
    public class SupervisorAuthorizationHandler : AuthorizationHandler<SupervisorAuthorizationRequirement>
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public SupervisorAuthorizationHandler(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, SupervisorAuthorizationRequirement requirement)
        {
            var httpContext = _httpContextAccessor.HttpContext;
            var remoteIp = httpContext?.Connection.RemoteIpAddress;

            // With no current HTTP context the method falls back to an empty string, which is not
            // GET, and the address is null, so only an authenticated identity can pass.
            if (context.User.Identity?.IsAuthenticated == true
                || (requirement.AllowGetWithoutAuth && HttpMethods.IsGet(httpContext?.Request.Method ?? ""))
                || (requirement.AllowLocalhostWithoutAuth && remoteIp != null && IPAddress.IsLoopback(remoteIp)))
            {
                context.Succeed(requirement);
            }

            return Task.CompletedTask;
        }
    }
}
