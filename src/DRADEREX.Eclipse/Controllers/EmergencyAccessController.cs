using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Services.Licensing;
using Microsoft.AspNetCore.Mvc;

namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// Checks an emergency access code with the portal for <c>EmergencyAccessDialog</c>, whose script
/// posts it from the browser without the API key: the portal's check is what guards it.
/// </summary>
[ApiController]
[Route("api/emergency-access")]
[Produces("application/json")]
public class EmergencyAccessController : ControllerBase
{
    private readonly IPortalApiClient _portalApiClient;
    private readonly ILogger<EmergencyAccessController> _logger;

    public EmergencyAccessController(IPortalApiClient portalApiClient, ILogger<EmergencyAccessController> logger)
    {
        _portalApiClient = portalApiClient;
        _logger = logger;
    }

    /// <summary>
    /// Answers {success, error}: the portal's verdict, or 502 when the portal cannot be asked.
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(EmergencyAccessResult), 200)]
    [ProducesResponseType(typeof(EmergencyAccessResult), 502)]
    public async Task<ActionResult<EmergencyAccessResult>> Submit([FromBody] EmergencyAccessRequest request, CancellationToken ct)
    {
        try
        {
            var result = await _portalApiClient.ValidateEmergencyAccessCodeAsync(request.Code, ct);
            _logger.LogInformation("Emergency access code {Outcome} by the portal", result.Success ? "accepted" : "refused");
            return Ok(result);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Could not check an emergency access code with the portal");
            return StatusCode(502, new EmergencyAccessResult { Error = $"The portal could not check the code: {ex.Message}" });
        }
    }
}

/// <summary>
/// The code the user entered in the dialog.
/// </summary>
public class EmergencyAccessRequest
{
    public string Code { get; set; } = "";
}
