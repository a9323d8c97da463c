/*
 * Holds two flags named for letting localhost and GET requests through without authentication,
 * both on by default.
 */
using Microsoft.AspNetCore.Authorization;

namespace DRADEREX.Eclipse.Authorization
{
    public class SupervisorAuthorizationRequirement : IAuthorizationRequirement
    {
        public bool AllowLocalhostWithoutAuth { get; set; } = true;

        public bool AllowGetWithoutAuth { get; set; } = true;
    }
}
