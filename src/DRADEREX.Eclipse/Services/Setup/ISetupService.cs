namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Steps of the setup wizard
/// </summary>
public enum SetupStep
{
    /// <summary>
    /// Initial welcome screen
    /// </summary>
    Welcome,
    
    /// <summary>
    /// License entry and validation
    /// </summary>
    License,
    
    /// <summary>
    /// Installation type selection (clean, Classic only, migration)
    /// </summary>
    InstallationType,
    
    /// <summary>
    /// Configuration of installation options
    /// </summary>
    Configuration,
    
    /// <summary>
    /// Migration from existing installation
    /// </summary>
    Migration,
    
    /// <summary>
    /// Installation progress
    /// </summary>
    Installation,
    
    /// <summary>
    /// Setup completion
    /// </summary>
    Complete
}

/// <summary>
/// Interface for setup wizard service
/// </summary>
public interface ISetupService
{
    /// <summary>
    /// Checks if setup is complete
    /// </summary>
    Task<bool> IsSetupCompleteAsync();
    
    /// <summary>
    /// Gets the current setup status
    /// </summary>
    Task<SetupStatus> GetStatusAsync();
    
    /// <summary>
    /// Marks setup as complete
    /// </summary>
    Task CompleteSetupAsync();
    
    /// <summary>
    /// Gets the setup state for persistence
    /// </summary>
    Task<SetupState> GetStateAsync();
    
    /// <summary>
    /// Updates and persists the setup state
    /// </summary>
    Task UpdateStateAsync(SetupState state);
}
