/*
 * Setup wizard step that lets the user pick ports and optional workloads before installation,
 * built from MudBlazor components written straight into the render tree. On initialization it
 * reads the setup state and sends the user back to the license step when no serial number is
 * present. Otherwise it fetches the workload definitions for that serial, builds one configuration
 * per definition and saves them with the step set to Configuration. Each panel's port field and
 * enable switch are bound to those shared configuration objects, and every change re-renders, so
 * IsValid re-gates the Begin Installation button. Continue saves only the enabled configurations
 * plus the start-after-install choice, then routes on whether ravendb is among them.
 */
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Setup;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace DRADEREX.Eclipse.Components.Pages.Setup;

/// <summary>
/// This render mode attribute resolves to the private nested InteractiveServerRenderModeAttribute
/// at the end of the class, so the page runs interactively on the server and its event callbacks
/// reach this instance.
/// </summary>
[Route("/setup/workloads")]
[InteractiveServerRenderMode]
public class Workloads : ComponentBase
{
    /// <summary>
    /// These are set by dependency injection before OnInitializedAsync runs; the null-forgiving
    /// initializers only silence the nullable warnings.
    /// </summary>
    [Inject] private ILogger<Workloads> Logger { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ILicenseService LicenseService { get; set; } = null!;
    [Inject] private ISetupService SetupService { get; set; } = null!;

    /// <summary>
    /// Holds the list returned by the license service itself, whose Required flags are updated in
    /// place during initialization; while it is empty the card shows the loading state.
    /// </summary>
    private List<LicenseWorkloadDefinition> workloadDefinitions = new();
    /// <summary>
    /// One entry per definition, matched by Id; the form's callbacks mutate these objects directly,
    /// so IsValid and Continue see the user's edits without any copying.
    /// </summary>
    private List<WorkloadConfiguration> workloadConfigs = new();
    /// <summary>
    /// Bound to the switch under Additional Options and written to the setup metadata as
    /// StartAfterInstall when the user continues.
    /// </summary>
    private bool startAfterInstall = true;
    
    /// <summary>
    /// Both bounds are exclusive and every configuration counts, enabled or not: ports 1025 and
    /// 65534 pass, while 1024 or 65535 on any entry, or an empty list, keeps the install button
    /// disabled.
    /// </summary>
    private bool IsValid => workloadConfigs.Any() && 
                           workloadConfigs.All(c => c.Port > 1024 && c.Port < 65535);

    /// <summary>
    /// Builds a medium-width container holding one card, whose content and actions are delegated to
    /// BuildCardContent and BuildCardActions as render fragments. The numeric arguments are
    /// sequence numbers the renderer uses to match frames between renders, so each call site passes
    /// a fixed literal rather than a computed value.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.Medium);
        builder.AddComponentParameter(2, "Class", "mt-8");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(containerBuilder =>
        {
            containerBuilder.OpenComponent<MudCard>(4);
            containerBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<MudCardContent>(6);
                cardBuilder.AddAttribute(7, "ChildContent", new RenderFragment(BuildCardContent));
                cardBuilder.CloseComponent();

                cardBuilder.OpenComponent<MudCardActions>(86);
                cardBuilder.AddAttribute(87, "ChildContent", new RenderFragment(BuildCardActions));
                cardBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the heading and intro text, then either the workload panels with the extra options
    /// or a loading indicator, depending on whether definitions have been loaded.
    /// </summary>
    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.h4);
        builder.AddComponentParameter(10, "Class", "mb-4");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(textBuilder =>
            textBuilder.AddContent(12, "Configure Workloads")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(14);
        builder.AddComponentParameter(15, "Typo", Typo.body2);
        builder.AddComponentParameter(16, "Class", "mb-4");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(textBuilder =>
            textBuilder.AddContent(18, "Configure the Eclipse Pro components that will be installed and managed by the supervisor.")));
        builder.CloseComponent();

        // This is false until initialization fills the definitions, and it stays false if loading
        // failed or returned no workloads, in which case the spinner remains on screen.
        if (workloadDefinitions.Any())
        {
            builder.OpenComponent<MudExpansionPanels>(19);
            builder.AddComponentParameter(20, "MultiExpansion", true);
            builder.AddComponentParameter(21, "Class", "mb-4");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(panelsBuilder =>
            {
                foreach (var workload in workloadDefinitions)
                {
                    // A definition with no matching configuration gets a fresh object carrying
                    // only its Id; that object is not added to workloadConfigs, so edits made
                    // through its fields do not reach IsValid or Continue.
                    var config = workloadConfigs.FirstOrDefault(c => c.Id == workload.Id)
                                 ?? new WorkloadConfiguration { Id = workload.Id };
                    BuildWorkloadPanel(panelsBuilder, workload, config);
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudDivider>(67);
            builder.AddComponentParameter(68, "Class", "my-4");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(69);
            builder.AddComponentParameter(70, "Typo", Typo.h6);
            builder.AddComponentParameter(71, "Class", "mb-2");
            builder.AddAttribute(72, "ChildContent", (RenderFragment)(textBuilder =>
                textBuilder.AddContent(73, "Additional Options")));
            builder.CloseComponent();

            builder.OpenComponent<MudSwitch<bool>>(74);
            builder.AddComponentParameter(75, "Label", "Start workloads after installation");
            builder.AddComponentParameter(76, "Color", Color.Primary);
            builder.AddComponentParameter(77, "Value", startAfterInstall);
            // Creating the callback with this as receiver makes the component re-render after the
            // value is stored, so the switch shows the new value.
            builder.AddComponentParameter(78, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => startAfterInstall = value));
            builder.CloseComponent();
        }
        else
        {
            // An indeterminate progress ring and a text line take the form's place while no
            // definitions are present.
            builder.OpenComponent<MudProgressCircular>(79);
            builder.AddComponentParameter(80, "Indeterminate", true);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(82);
            builder.AddAttribute(83, "ChildContent", (RenderFragment)(textBuilder =>
                textBuilder.AddContent(84, "Loading workload definitions...")));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Adds one expansion panel for a workload. The title shows its icon, name, description and a
    /// Required chip when flagged; the body holds a port field and, for optional workloads only, an
    /// enable switch. The config passed in is captured by the callbacks below, so edits land on
    /// that object.
    /// </summary>
    private void BuildWorkloadPanel(RenderTreeBuilder builder, LicenseWorkloadDefinition workload, WorkloadConfiguration config)
    {
        builder.OpenComponent<MudExpansionPanel>(23);
        builder.AddAttribute(24, "TitleContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.OpenElement(25, "div");
            titleBuilder.AddAttribute(26, "class", "d-flex align-center");

            titleBuilder.OpenComponent<MudIcon>(27);
            titleBuilder.AddComponentParameter(28, "Icon", GetWorkloadIcon(workload.Id));
            titleBuilder.AddComponentParameter(29, "Class", "mr-2");
            titleBuilder.CloseComponent();

            titleBuilder.OpenElement(31, "div");
            titleBuilder.AddAttribute(32, "class", "flex-grow-1");

            titleBuilder.OpenComponent<MudText>(33);
            titleBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(textBuilder =>
                textBuilder.AddContent(35, workload.Name)));
            titleBuilder.CloseComponent();

            titleBuilder.OpenComponent<MudText>(37);
            titleBuilder.AddComponentParameter(38, "Typo", Typo.caption);
            titleBuilder.AddAttribute(39, "ChildContent", (RenderFragment)(textBuilder =>
                textBuilder.AddContent(40, workload.Description)));
            titleBuilder.CloseComponent();

            titleBuilder.CloseElement();

            // Required is true either from the definition itself or because initialization found
            // its Id in the license's required list.
            if (workload.Required)
            {
                titleBuilder.OpenComponent<MudChip<string>>(41);
                titleBuilder.AddComponentParameter(42, "Size", Size.Small);
                titleBuilder.AddComponentParameter(43, "Color", Color.Primary);
                titleBuilder.AddAttribute(44, "ChildContent", (RenderFragment)(chipBuilder =>
                    chipBuilder.AddContent(45, "Required")));
                titleBuilder.CloseComponent();
            }

            titleBuilder.CloseElement();
        }));
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenComponent<MudGrid>(47);
            contentBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                gridBuilder.OpenComponent<MudItem>(49);
                gridBuilder.AddComponentParameter(50, "xs", 12);
                gridBuilder.AddComponentParameter(51, "sm", 6);
                gridBuilder.AddAttribute(52, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<MudNumericField<int>>(53);
                    itemBuilder.AddComponentParameter(54, "Value", config.Port);
                    itemBuilder.AddComponentParameter(55, "Label", "Port");
                    itemBuilder.AddComponentParameter(56, "Variant", Variant.Outlined);
                    itemBuilder.AddComponentParameter(57, "Min", 1024);
                    itemBuilder.AddComponentParameter(58, "Max", 65535);
                    // Writes straight to the captured configuration; the re-render after the
                    // callback re-evaluates IsValid for the install button.
                    itemBuilder.AddComponentParameter(59, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, value => config.Port = value));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();

                // Required workloads get no switch, so the Enabled value of true set for them
                // during initialization cannot be changed here.
                if (!workload.Required)
                {
                    gridBuilder.OpenComponent<MudItem>(59);
                    gridBuilder.AddComponentParameter(60, "xs", 12);
                    gridBuilder.AddAttribute(61, "ChildContent", (RenderFragment)(itemBuilder =>
                    {
                        itemBuilder.OpenComponent<MudSwitch<bool>>(62);
                        itemBuilder.AddComponentParameter(63, "Label", "Enable this workload");
                        itemBuilder.AddComponentParameter(64, "Color", Color.Primary);
                        itemBuilder.AddComponentParameter(65, "Value", config.Enabled);
                        itemBuilder.AddComponentParameter(66, "ValueChanged",
                            EventCallback.Factory.Create<bool>(this, value => config.Enabled = value));
                        itemBuilder.CloseComponent();
                    }));
                    gridBuilder.CloseComponent();
                }
            }));
            contentBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders Back on the left and Begin Installation on the right, with the spacer pushing the
    /// two apart.
    /// </summary>
    private void BuildCardActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(88);
        builder.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddAttribute(90, "ChildContent", (RenderFragment)(buttonBuilder =>
            buttonBuilder.AddContent(91, "Back")));
        builder.CloseComponent();

        builder.OpenComponent<MudSpacer>(93);
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(95);
        builder.AddComponentParameter(96, "Color", Color.Primary);
        builder.AddComponentParameter(97, "Variant", Variant.Filled);
        builder.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Continue));
        // Evaluated on every render, so the button follows each port edit as it happens.
        builder.AddComponentParameter(99, "Disabled", !IsValid);
        builder.AddAttribute(100, "ChildContent", (RenderFragment)(buttonBuilder =>
            buttonBuilder.AddContent(101, "Begin Installation")));
        builder.CloseComponent();
    }
    
    /// <summary>
    /// Runs once when the component initializes, and Blazor renders the loading state first while
    /// the awaits are pending. The stored serial number is checked first because the workload query
    /// needs it. The license's required Ids are folded into each definition's Required flag and
    /// into the initial Enabled value, and each configuration starts at its definition's default
    /// port.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Logger.LogInformation("Workloads configuration page loaded");
        
        try
        {
            // Get state
            var state = await SetupService.GetStateAsync();
            
            // Either a missing license or an empty serial sends the user back to the license step
            // before any workloads are fetched or any state is saved.
            if (state.License == null || string.IsNullOrEmpty(state.License.SerialNumber))
            {
                Logger.LogWarning("No license found in state, redirecting");
                Navigation.NavigateTo("/setup/license");
                return;
            }
            
            // Fetch workload definitions
            var workloads = await LicenseService.GetAvailableWorkloadsAsync(state.License.SerialNumber);
            
            // Store workload definitions
            workloadDefinitions = workloads.Workloads;
            // A workload that the licence requires is flagged Required, so it gets no switch and
            // cannot be dropped from the setup.
            workloadDefinitions.ForEach(w => w.Required |= workloads.RequiredWorkloadIds.Contains(w.Id));

            // Initialize workload configurations from API workloads
            workloadConfigs = workloadDefinitions.Select(w => new WorkloadConfiguration
            {
                Id = w.Id,
                Name = w.Name,
                Port = w.DefaultPort,
                Enabled = w.Required || workloads.RequiredWorkloadIds.Contains(w.Id)
            }).ToList();
            
            // Save state
            state.CurrentStep = SetupStep.Configuration;
            // The full list, disabled entries included, is stored at this point; Continue later
            // narrows it to the enabled ones.
            state.Workloads = workloadConfigs;
            await SetupService.UpdateStateAsync(state);
        }
        catch (Exception ex)
        {
            // Any failure is only logged; if it happened before the definitions were assigned, the
            // page keeps showing the loading indicator.
            Logger.LogError(ex, "Error loading workload definitions");
        }
    }

    /// <summary>
    /// Maps a workload Id to inline SVG markup for MudIcon; the three known Ids each have their own
    /// markup and any other Id gets the shared fallback.
    /// </summary>
    private string GetWorkloadIcon(string workloadId)
    {
        return workloadId switch
        {
            "ravendb" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>",
            "eclipse-server" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>",
            "eclipse-agent" => "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M9,15c-2.67,0-8,1.34-8,4v2h16v-2C17,16.34,11.67,15,9,15z\"/><path d=\"M22.1,6.84c0.01-0.11,0.02-0.22,0.02-0.34c0-0.12-0.01-0.23-0.03-0.34l0.74-0.58c0.07-0.05,0.08-0.15,0.04-0.22l-0.7-1.21 c-0.04-0.08-0.14-0.1-0.21-0.08L21.1,4.42c-0.18-0.14-0.38-0.25-0.59-0.34l-0.13-0.93C20.36,3.06,20.29,3,20.2,3h-1.4 c-0.09,0-0.16,0.06-0.17,0.15L18.5,4.08c-0.21,0.09-0.41,0.21-0.59,0.34l-0.87-0.35c-0.08-0.03-0.17,0-0.21,0.08l-0.7,1.21 c-0.04,0.08-0.03,0.17,0.04,0.22l0.74,0.58c-0.02,0.11-0.03,0.23-0.03,0.34c0,0.11,0.01,0.23,0.03,0.34l-0.74,0.58 c-0.07,0.05-0.08,0.15-0.04,0.22l0.7,1.21c0.04,0.08,0.14,0.1,0.21,0.08l0.87-0.35c0.18,0.14,0.38,0.25,0.59,0.34l0.13,0.93 C18.64,9.94,18.71,10,18.8,10h1.4c0.09,0,0.16-0.06,0.17-0.15l0.13-0.93c0.21-0.09,0.41-0.21,0.59-0.34l0.87,0.35 c0.08,0.03,0.17,0,0.21-0.08l0.7-1.21c0.04-0.08,0.03-0.17-0.04-0.22L22.1,6.84z M19.5,7.75c-0.69,0-1.25-0.56-1.25-1.25 s0.56-1.25,1.25-1.25s1.25,0.56,1.25,1.25S20.19,7.75,19.5,7.75z\"/><path d=\"M19.92,11.68l-0.5-0.87c-0.03-0.06-0.1-0.08-0.15-0.06l-0.62,0.25c-0.13-0.1-0.27-0.18-0.42-0.24l-0.09-0.66 C18.12,10.04,18.06,10,18,10h-1c-0.06,0-0.11,0.04-0.12,0.11l-0.09,0.66c-0.15,0.06-0.29,0.15-0.42,0.24l-0.62-0.25 c-0.06-0.02-0.12,0-0.15,0.06l-0.5,0.87c-0.03,0.06-0.02,0.12,0.03,0.16l0.53,0.41c-0.01,0.08-0.02,0.16-0.02,0.24 c0,0.08,0.01,0.17,0.02,0.24l-0.53,0.41c-0.05,0.04-0.06,0.11-0.03,0.16l0.5,0.87c0.03,0.06,0.1,0.08,0.15,0.06l0.62-0.25 c0.13,0.1,0.27,0.18,0.42,0.24l0.09,0.66C16.89,14.96,16.94,15,17,15h1c0.06,0,0.12-0.04,0.12-0.11l0.09-0.66 c0.15-0.06,0.29-0.15,0.42-0.24l0.62,0.25c0.06,0.02,0.12,0,0.15-0.06l0.5-0.87c0.03-0.06,0.02-0.12-0.03-0.16l-0.52-0.41 c0.01-0.08,0.02-0.16,0.02-0.24c0-0.08-0.01-0.17-0.02-0.24l0.53-0.41C19.93,11.81,19.94,11.74,19.92,11.68z M17.5,13.33 c-0.46,0-0.83-0.38-0.83-0.83c0-0.46,0.38-0.83,0.83-0.83s0.83,0.38,0.83,0.83C18.33,12.96,17.96,13.33,17.5,13.33z\"/><path d=\"M4.74,9h8.53c0.27,0,0.49-0.22,0.49-0.49V8.49c0-0.27-0.22-0.49-0.49-0.49H13c0-1.48-0.81-2.75-2-3.45V5.5 C11,5.78,10.78,6,10.5,6S10,5.78,10,5.5V4.14C9.68,4.06,9.35,4,9,4S8.32,4.06,8,4.14V5.5C8,5.78,7.78,6,7.5,6S7,5.78,7,5.5V4.55 C5.81,5.25,5,6.52,5,8H4.74C4.47,8,4.25,8.22,4.25,8.49v0.03C4.25,8.78,4.47,9,4.74,9z\"/><path d=\"M9,13c1.86,0,3.41-1.28,3.86-3H5.14C5.59,11.72,7.14,13,9,13z\"/></g></g>",
            _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20.5 11H19V7c0-1.1-.9-2-2-2h-4V3.5C13 2.12 11.88 1 10.5 1S8 2.12 8 3.5V5H4c-1.1 0-1.99.9-1.99 2v3.8H3.5c1.49 0 2.7 1.21 2.7 2.7s-1.21 2.7-2.7 2.7H2V20c0 1.1.9 2 2 2h3.8v-1.5c0-1.49 1.21-2.7 2.7-2.7 1.49 0 2.7 1.21 2.7 2.7V22H17c1.1 0 2-.9 2-2v-4h1.5c1.38 0 2.5-1.12 2.5-2.5S21.88 11 20.5 11z\"/>"
        };
    }
    
    /// <summary>
    /// Navigates to the previous step without saving, so edits made on this page stay only in the
    /// component and are not written to the setup state.
    /// </summary>
    private void GoBack()
    {
        Navigation.NavigateTo("/setup/installation-type");
    }
    
    /// <summary>
    /// Reloads the setup state before writing so the latest stored values are the base. It then
    /// replaces the workload list with the enabled configurations only and records
    /// StartAfterInstall in the metadata.
    /// </summary>
    private async Task Continue()
    {
        // Checked again here even though the button is disabled while the form is invalid.
        if (!IsValid) return;
        
        var state = await SetupService.GetStateAsync();
        state.Workloads = workloadConfigs.Where(c => c.Enabled).ToList();
        // The indexer adds or overwrites the key, so continuing again after coming back to this
        // page replaces the earlier choice.
        state.Metadata["StartAfterInstall"] = startAfterInstall;
        await SetupService.UpdateStateAsync(state);
        
        Logger.LogInformation("Workload configuration saved, proceeding to installation");
        
        // If RavenDB is selected, go to RavenDB installation
        // Otherwise, go directly to installation
        var hasRavenDB = state.Workloads?.Any(w => w.Id == "ravendb") == true;
        // Comparing the null-conditional result with true turns a missing workload list into
        // false, which sends the user to the general install route.
        Navigation.NavigateTo(hasRavenDB ? "/setup/install-ravendb" : "/setup/install");
    }

    /// <summary>
    /// Applied at the top of the class: deriving from RenderModeAttribute and returning
    /// InteractiveServer is what gives this page its interactive server render mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
