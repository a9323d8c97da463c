/*
 * Shows the first page of a setup wizard. It detects an existing Classic license and any Pro
 * services, records the resulting installation type in the shared setup state, and sends Continue
 * to one of three follow-up pages. OnInitializedAsync sets the classicDetected and proDetected
 * flags and persists the state through SetupService. It then clears isLoading and re-renders.
 * BuildRenderTree hands the card body and buttons to RenderCardContent and RenderCardActions,
 * which read those same flags. HandleContinue later reads them again to choose a route, so the
 * displayed alerts, the stored type and the navigation target all come from one detection pass.
 */
using DRADEREX.Eclipse.Services.Setup;
using DRADEREX.Eclipse.Services.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace DRADEREX.Eclipse.Components.Pages.Setup;

[Route("/setup/welcome")]
[Welcome.InteractiveServerRenderMode]
public class Welcome : ComponentBase
{
    [Inject] private ILogger<Welcome> Logger { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private WindowsServiceDetector ServiceDetector { get; set; } = null!;
    [Inject] private EclipseClassicDetector ClassicDetector { get; set; } = null!;
    [Inject] private ISetupService SetupService { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render shows the progress bar and a disabled Continue button. Only
    /// the finally block in OnInitializedAsync clears it.
    /// </summary>
    private bool isLoading = true;
    private bool classicDetected;
    private bool proDetected;
    /// <summary>
    /// Stays empty unless a Classic license is found.
    /// </summary>
    private string companyName = "";

    /// <summary>
    /// Sequence numbers restart at 0 inside each RenderFragment lambda because every fragment gets
    /// its own builder scope for diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.Medium);
        builder.AddComponentParameter(2, "Class", "mt-8");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudCard>(4);
            container.AddAttribute(5, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardContent>(6);
                card.AddAttribute(7, "ChildContent", (RenderFragment)RenderCardContent);
                card.CloseComponent();

                card.OpenComponent<MudCardActions>(8);
                card.AddAttribute(9, "ChildContent", (RenderFragment)RenderCardActions);
                card.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns early while loading, so the alerts and checklist only appear once detection has
    /// finished.
    /// </summary>
    private void RenderCardContent(RenderTreeBuilder content)
    {
        content.AddMarkupContent(0, "<div class=\"text-center mb-4\"><img src=\"images/eclipse-logo.svg\" alt=\"Eclipse\" width=\"48\" height=\"48\"></div>");

        content.OpenComponent<MudText>(1);
        content.AddComponentParameter(2, "Typo", Typo.h4);
        content.AddComponentParameter(3, "Align", Align.Center);
        content.AddComponentParameter(4, "Class", "mb-4");
        content.AddAttribute(5, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(0, "Welcome to Eclipse<span style=\"color: #ffb300; font-weight: 600;\">Pro</span> Supervisor")));
        content.CloseComponent();

        content.OpenComponent<MudText>(6);
        content.AddComponentParameter(7, "Typo", Typo.body1);
        content.AddComponentParameter(8, "Class", "mb-4");
        content.AddAttribute(9, "ChildContent", (RenderFragment)(intro =>
            intro.AddMarkupContent(0, "This wizard will guide you through the initial setup process for the DRADEREX Eclipse Supervisor service.")));
        content.CloseComponent();

        if (isLoading)
        {
            content.OpenComponent<MudProgressLinear>(10);
            content.AddComponentParameter(11, "Indeterminate", true);
            content.AddComponentParameter(12, "Class", "mb-4");
            content.CloseComponent();

            content.OpenComponent<MudText>(13);
            content.AddComponentParameter(14, "Align", Align.Center);
            content.AddAttribute(15, "ChildContent", (RenderFragment)(text =>
                text.AddContent(0, "Detecting existing installations...")));
            content.CloseComponent();
            return;
        }

        if (classicDetected)
        {
            // RenderInfoAlert always emits the same sequence numbers 0 to 3. Wrapping each call in
            // a region with its own number (16, 17, 18) keeps the three possible alerts distinct
            // when the renderer diffs.
            content.OpenRegion(16);
            RenderInfoAlert(content, text =>
            {
                text.AddMarkupContent(0, "<strong>Eclipse Classic detected</strong><br>Found existing Eclipse Classic installation for ");
                text.OpenElement(1, "strong");
                // AddContent inserts the company name as encoded text, unlike the surrounding
                // markup strings.
                text.AddContent(2, companyName);
                text.CloseElement();
            });
            content.CloseRegion();
        }

        if (proDetected)
        {
            content.OpenRegion(17);
            RenderInfoAlert(content, text =>
                text.AddMarkupContent(0, "<strong>Eclipse Pro detected</strong><br>Found existing Eclipse Pro services that can be migrated to supervisor management."));
            content.CloseRegion();
        }

        // The Classic and Pro alerts can both show at once. This fresh-install alert appears only
        // when neither was found.
        if (!classicDetected && !proDetected)
        {
            content.OpenRegion(18);
            RenderInfoAlert(content, text =>
                text.AddMarkupContent(0, "This appears to be a fresh installation. We'll help you set up Eclipse from scratch."));
            content.CloseRegion();
        }

        content.OpenComponent<MudText>(19);
        content.AddComponentParameter(20, "Typo", Typo.body2);
        content.AddComponentParameter(21, "Class", "mb-4");
        content.AddAttribute(22, "ChildContent", (RenderFragment)(text =>
            text.AddMarkupContent(0, "The setup process will:")));
        content.CloseComponent();

        // Each checklist item gets its own region for the same reason as the alerts:
        // RenderChecklistItem reuses fixed sequence numbers.
        content.OpenComponent<MudList<string>>(23);
        content.AddAttribute(24, "ChildContent", (RenderFragment)(list =>
        {
            list.OpenRegion(0);
            RenderChecklistItem(list, "Validate your Eclipse license");
            list.CloseRegion();

            list.OpenRegion(1);
            RenderChecklistItem(list, "Configure required system components");
            list.CloseRegion();

            list.OpenRegion(2);
            RenderChecklistItem(list, "Download and install Eclipse workloads");
            list.CloseRegion();

            list.OpenRegion(3);
            RenderChecklistItem(list, "Set up monitoring");
            list.CloseRegion();
        }));
        content.CloseComponent();
    }

    private void RenderCardActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudSpacer>(0);
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(1);
        actions.AddComponentParameter(2, "Color", Color.Primary);
        actions.AddComponentParameter(3, "Variant", Variant.Filled);
        actions.AddComponentParameter(4, "Size", Size.Large);
        // Creating the callback with this as receiver makes the component re-render after
        // HandleContinue runs.
        actions.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleContinue));
        // Keeps Continue unusable until detection has set the flags that HandleContinue branches
        // on.
        actions.AddComponentParameter(6, "Disabled", isLoading);
        actions.AddComponentParameter(7, "EndIcon", Icons.Material.Filled.ArrowForward);
        actions.AddAttribute(8, "ChildContent", (RenderFragment)(label =>
            label.AddMarkupContent(0, "Continue")));
        actions.CloseComponent();
    }

    /// <summary>
    /// Callers must open a region around this call, because the sequence numbers 0 to 3 are fixed.
    /// </summary>
    private static void RenderInfoAlert(RenderTreeBuilder builder, RenderFragment message)
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Info);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudText>(0);
            alert.AddAttribute(1, "ChildContent", message);
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The text is added as markup, so any HTML in the string is rendered rather than escaped.
    /// </summary>
    private static void RenderChecklistItem(RenderTreeBuilder builder, string text)
    {
        builder.OpenComponent<MudListItem<string>>(0);
        builder.AddComponentParameter(1, "Icon", Icons.Material.Filled.CheckCircle);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            item.AddMarkupContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Steps run in order: Classic detection, Pro detection, then reading and saving the setup
    /// state. An exception skips every later step, including UpdateStateAsync. Flags set before the
    /// failure stay set, and the page still leaves the loading view.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Logger.LogInformation("Setup welcome page loaded");
        
        try
        {
            // Detect Classic license file
            var classicLicense = await ClassicDetector.DetectClassicLicenseAsync();
            // A null result means no Classic license was found.
            if (classicLicense != null)
            {
                classicDetected = true;
                companyName = classicLicense.V4Name;
                Logger.LogInformation("Detected Eclipse Classic for {Company}", companyName);
            }
            
            // Detect Pro services
            var proInstallation = ServiceDetector.DetectProServices();
            if (proInstallation.HasProInstallation)
            {
                proDetected = true;
                Logger.LogInformation("Detected {Count} Eclipse Pro services", proInstallation.Services.Count);
            }
            
            // Set initial setup state
            var state = await SetupService.GetStateAsync();
            // The state object is changed in place and only persisted by the UpdateStateAsync call
            // below.
            state.CurrentStep = SetupStep.Welcome;
            
            // Pro takes precedence. For example, with Classic true and Pro true the type becomes
            // Migration and no Classic serial is stored. Only Classic true with Pro false gives
            // ClassicOnly.
            if (classicDetected && !proDetected)
            {
                state.Type = InstallationType.ClassicOnly;
                
                // Store the Classic serial number in the state for later retrieval
                if (classicLicense != null)
                {
                    // The stored values are trimmed, whereas companyName shown on the page holds
                    // the untrimmed V4Name.
                    state.Metadata["ClassicSerialNumber"] = classicLicense.SerialNumber.Trim();
                    state.Metadata["ClassicCompanyName"] = classicLicense.V4Name.Trim();
                    Logger.LogInformation("Stored Classic serial in metadata");
                }
            }
            else if (proDetected)
            {
                state.Type = InstallationType.Migration;
            }
            else
            {
                state.Type = InstallationType.Clean;
            }
            
            await SetupService.UpdateStateAsync(state);
            Logger.LogInformation("Updated setup state with type: {Type}", state.Type);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during installation detection");
        }
        finally
        {
            // Runs after success or failure. StateHasChanged is needed because the component must
            // re-render to swap the progress view for the detection results and enable Continue.
            isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Uses the same precedence as the stored installation type: Pro goes to migration, Classic
    /// alone goes to license confirmation, and anything else goes to a clean install. A navigation
    /// exception is only logged, so the user stays on this page.
    /// </summary>
    private void HandleContinue()
    {
        try
        {
            // If Pro services detected, go to migration page
            if (proDetected)
            {
                Navigation.NavigateTo("/setup/migration");
            }
            // If only Classic detected, go to license confirmation
            else if (classicDetected)
            {
                Navigation.NavigateTo("/setup/confirm-license");
            }
            // Otherwise, go to clean install flow
            else
            {
                Navigation.NavigateTo("/setup/clean-install");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error in Continue method");
        }
    }

    /// <summary>
    /// Supplies the InteractiveServer render mode through an attribute so the class can declare its
    /// mode without a Razor directive.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
