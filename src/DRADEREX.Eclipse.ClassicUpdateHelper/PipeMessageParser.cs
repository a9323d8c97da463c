/*
 * Turns one JSON message into a typed object: it reads the root "type" field, then deserializes
 * the whole string again into the class that value selects, returning null for unknown types.
 */
using System.Text.Json;
using DRADEREX.Eclipse.Models;
namespace DRADEREX.Eclipse.ClassicUpdateHelper;

public static class PipeMessageParser
{
    /// <summary>
    /// Shared across calls; property names match in any case, but the "type" values below must
    /// match exactly.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static object? Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Throws if "type" is missing or is a non-string value; a JSON null falls to the null arm.
        var type = document.RootElement.GetProperty("type").GetString();
        return type switch
        {
            "register" => JsonSerializer.Deserialize<HelperRegisterMessage>(json, Options),
            "status" => JsonSerializer.Deserialize<HelperStatusMessage>(json, Options),
            "result" => JsonSerializer.Deserialize<HelperResultMessage>(json, Options),
            "update" => JsonSerializer.Deserialize<SupervisorUpdateCommand>(json, Options),
            "backup" => JsonSerializer.Deserialize<SupervisorBackupCommand>(json, Options),
            "restart" => JsonSerializer.Deserialize<SupervisorRestartCommand>(json, Options),
            "intervention" => JsonSerializer.Deserialize<HelperInterventionMessage>(json, Options),
            "retry" => JsonSerializer.Deserialize<SupervisorRetryCommand>(json, Options),
            "no-action" => JsonSerializer.Deserialize<SupervisorNoActionCommand>(json, Options),
            _ => null
        };
    }
}
