namespace DRADEREX.Eclipse.Components.Pages;

using Microsoft.AspNetCore.Components;
using Services.Setup;

[Route("/setup-demo")]
public partial class SetupDemo : ComponentBase
{
    #region Dependency Injection

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;
    
    [Inject]
    private ISetupService SetupService { get; set; } = default!;

    #endregion

    #region State Properties

    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows "Complete"; the
    /// chip and button text switch only once the service answers.
    /// </summary>
    private bool _isSetupComplete = true;
    /// <summary>
    /// Disables the button while the delay runs, so repeated clicks cannot queue several reloads.
    /// </summary>
    private bool _isToggling;

    #endregion

    #region Lifecycle Methods

    protected override async Task OnInitializedAsync()
    {
        _isSetupComplete = await SetupService.IsSetupCompleteAsync();
    }

    #endregion

    #region Actions

    private async Task ToggleSetupStatus()
    {
        _isToggling = true;
        // Navigation.Refresh(true) forces a full reload, which drops this component's state; the
        // button never flips the value itself, and the reload shows whatever the service reports.
        await Task.Delay(500); // Simulate a small delay
        
        // In a real app, this would update the actual configuration
        // For demo purposes, we'll just simulate a change in the UI
        
        // Force re-render by reloading the same page
        Navigation.Refresh(true);
        _isToggling = false;
    }

    #endregion
}
