/*
 * Authenticates a request by a bearer key in the Authorization header. If the header is missing,
 * or does not start with "Bearer " (case-insensitive), the handler returns no result, so other
 * schemes or the authorization policy decide. A blank key, or one the key service rejects, fails
 * authentication. An accepted key produces a principal named "supervisor" in the "supervisor"
 * role. The options class adds nothing to the base scheme options.
 */
using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using DRADEREX.Eclipse.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Authentication
{
    public class SupervisorAuthenticationHandler : AuthenticationHandler<SupervisorAuthenticationSchemeOptions>
    {
        /// <summary>
        /// Performs the only check on the key's value; this handler itself only strips the prefix
        /// and trims the key.
        /// </summary>
        private readonly IAuthKeyService _authKeyService;

        public SupervisorAuthenticationHandler(
            IOptionsMonitor<SupervisorAuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            IAuthKeyService authKeyService)
            : base(options, logger, encoder)
        {
            _authKeyService = authKeyService;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.ContainsKey("Authorization"))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var authHeader = Request.Headers["Authorization"].ToString();
            if (!authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            // Example: "bearer   abc " becomes "abc", while a header of just "Bearer " leaves an
            // empty key that fails below.
            var providedKey = authHeader.Substring("Bearer ".Length).Trim();
            if (string.IsNullOrEmpty(providedKey))
            {
                return Task.FromResult(AuthenticateResult.Fail("Invalid token"));
            }

            var isValid = _authKeyService.ValidateKey(providedKey);
            if (!isValid)
            {
                return Task.FromResult(AuthenticateResult.Fail("Invalid authentication key"));
            }

            var claims = new[]
            {
                new Claim(ClaimTypes.Name, "supervisor"),
                new Claim(ClaimTypes.Role, "supervisor"),
                new Claim("auth_method", "bearer_token")
            };

            // The claims are fixed, so every accepted key maps to the same identity; the scheme
            // name ties both the identity and the ticket to this handler's registration.
            var identity = new ClaimsIdentity(claims, Scheme.Name);
            var principal = new ClaimsPrincipal(identity);
            var ticket = new AuthenticationTicket(principal, Scheme.Name);

            return Task.FromResult(AuthenticateResult.Success(ticket));
        }
    }

    public class SupervisorAuthenticationSchemeOptions : AuthenticationSchemeOptions
    {
    }
}
