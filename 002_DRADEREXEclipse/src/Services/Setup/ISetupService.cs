using DRADEREX.Eclipse.Models;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Interface for managing the initial Eclipse Pro setup process
/// </summary>
public interface ISetupService
{
    /// <summary>
    /// Check if setup has been completed
    /// </summary>
    Task<bool> IsSetupCompleteAsync();

    /// <summary>
    /// Get detailed setup status
    /// </summary>
    Task<SetupStatus> GetStatusAsync();

    /// <summary>
    /// Complete the setup process
    /// </summary>
    Task CompleteSetupAsync();

    /// <summary>
    /// Get current setup state
    /// </summary>
    Task<SetupState> GetStateAsync();

    /// <summary>
    /// Update setup state
    /// </summary>
    Task UpdateStateAsync(SetupState state);
}
