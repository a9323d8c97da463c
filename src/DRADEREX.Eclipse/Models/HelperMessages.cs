/*
 * Defines the JSON messages passed between the update helper and the Supervisor. Every class fixes
 * its "type" field through a property default, so each serialized message names its own kind. The
 * other properties carry the payload under the camelCase names set by JsonPropertyName. Register,
 * status, result and intervention messages come from the helper, and the Supervisor-prefixed
 * classes are the commands.
 */
using System.Text.Json.Serialization;

namespace DRADEREX.Eclipse.Models;

/// <summary>
/// Helper → Supervisor registration message.
/// </summary>
public class HelperRegisterMessage
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "register";
}

/// <summary>
/// Helper → Supervisor progress message.
/// </summary>
public class HelperStatusMessage
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "status";

    [JsonPropertyName("phase")]
    public string Phase { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>
/// Final outcome report. The version fields and Error are nullable and stay null when not set.
/// Success defaults to false, so a message that lacks it reads as a failure.
/// </summary>
public class HelperResultMessage
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "result";

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("previousVersion")]
    public string? PreviousVersion { get; set; }

    [JsonPropertyName("newVersion")]
    public string? NewVersion { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Helper → Supervisor intervention request.
/// </summary>
public class HelperInterventionMessage
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "intervention";

    [JsonPropertyName("issue")]
    public string Issue { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>
    /// Deserializes as 0 when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("attemptsRemaining")]
    public int AttemptsRemaining { get; set; }
}

public class SupervisorUpdateCommand
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "update";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("packagePath")]
    public string PackagePath { get; set; } = "";

    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = "";
}

public class SupervisorBackupCommand
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "backup";

    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = "";
}

public class SupervisorRestartCommand
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "restart";

    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = "";
}

/// <summary>
/// Unlike the other commands, it carries no install path, only an action.
/// </summary>
public class SupervisorRetryCommand
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "retry";

    /// <summary>Defaults to "relaunch".</summary>
    [JsonPropertyName("action")]
    public string Action { get; set; } = "relaunch";
}

public class SupervisorNoActionCommand
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "no-action";

    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = "";
}
