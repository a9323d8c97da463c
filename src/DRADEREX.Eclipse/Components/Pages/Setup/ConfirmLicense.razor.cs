/*
 * Runs the setup wizard's license confirmation step. On load it asks the Classic detector for an
 * installed license and sends the user to manual entry when none is found. Otherwise it builds a
 * LicenseInfo, validates the serial with the license service, copies features, expiry and Pro
 * serial from a valid result, and saves the step and any Pro serial through the setup service's
 * get-then-update pair. The render code reads the five private fields to choose loading, card or
 * error output. The two confirm handlers store the license, update setup state and navigate,
 * either to workload selection or, after completing setup as ClassicOnly, to the completion page.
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
/// Confirm License page component for the setup wizard.
/// Shows detected Classic license and validates with portal.
/// </summary>
[Route("/setup/confirm-license")]
[ConfirmLicense.InteractiveServerModeAttribute]
public class ConfirmLicense : ComponentBase
{
    /// <summary>
    /// Logger instance.
    /// </summary>
    [Inject]
    private ILogger<ConfirmLicense> Logger { get; set; } = default!;

    /// <summary>
    /// Navigation manager for page navigation.
    /// </summary>
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Eclipse Classic detector for reading serial number.
    /// </summary>
    [Inject]
    private EclipseClassicDetector ClassicDetector { get; set; } = default!;

    /// <summary>
    /// License service for validation.
    /// </summary>
    [Inject]
    private ILicenseService LicenseService { get; set; } = default!;

    /// <summary>
    /// Setup service for state management.
    /// </summary>
    [Inject]
    private ISetupService SetupService { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes its first await, shows
    /// the progress bar instead of an empty card.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set by either confirm handler to disable both confirm buttons and show spinners. It is
    /// cleared only on failure, because success navigates away.
    /// </summary>
    private bool isProcessing;
    /// <summary>
    /// Stays null until detection succeeds. Its presence decides whether the license card and the
    /// action buttons render at all.
    /// </summary>
    private LicenseInfo? licenseInfo;
    /// <summary>
    /// Null here with licenseInfo set means validation threw. Then neither validity alert shows and
    /// only the Back button remains.
    /// </summary>
    private LicenseValidationResult? validationResult;
    /// <summary>
    /// Shown under the card when licenseInfo exists, or alone otherwise. Both handlers overwrite it
    /// on failure and never clear it.
    /// </summary>
    private string? errorMessage;
    /// <summary>
    /// Initializes the component, detects Classic license and validates with portal.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Runs once per component instance, so detection and validation repeat on each visit to
        // this route.
        Logger.LogInformation("Confirm license page loaded");

        // One catch covers detection, validation and the state update, so any failure leaves the
        // fields as far as they got. For example, if validation throws, licenseInfo is set and
        // validationResult stays null.
        try
        {
            // Detect existing Classic installation
            var classicLicense = await ClassicDetector.DetectClassicLicenseAsync();
            // With no Classic license there is nothing to confirm, so the user is sent to the
            // manual license entry page.
            if (classicLicense == null)
            {
                Logger.LogWarning("No Classic license detected, redirecting to manual entry");
                Navigation.NavigateTo("/setup/license");
                // Skips validation and state changes. The finally block still clears isLoading.
                return;
            }

            // Create license info with detected serial number
            licenseInfo = new LicenseInfo
            {
                SerialNumber = classicLicense.SerialNumber.Trim(),
                CompanyName = classicLicense.V4Name.Trim(),
                Source = LicenseSource.ClassicDetected,
                Type = LicenseType.Classic
            };

            // Validate with portal to check for Pro authorization
            Logger.LogInformation("Validating Classic serial number with portal");
            // The trimmed serial is sent, so surrounding whitespace from the detected value never
            // reaches the portal.
            validationResult = await LicenseService.ValidateLicenseAsync(licenseInfo.SerialNumber);

            // An invalid result, or a valid one without LicenseInfo, leaves licenseInfo with only
            // the four detected fields.
            if (validationResult.IsValid && validationResult.LicenseInfo != null)
            {
                // Update license info with validation results
                licenseInfo.Features = validationResult.LicenseInfo.Features;
                // Copied onto the same object later stored by the confirm handlers, so what they
                // persist includes these portal values.
                licenseInfo.ExpirationDate = validationResult.LicenseInfo.ExpirationDate;
                // A non-empty value here makes the card add the Pro serial row, the "with Pro"
                // label and the bold line in the success alert.
                licenseInfo.ProSerialNumber = validationResult.LicenseInfo.ProSerialNumber;
            }

            // Update setup state
            var state = await SetupService.GetStateAsync();
            // Set whatever the validation outcome, as long as detection and validation did not
            // throw.
            state.CurrentStep = SetupStep.License;

            // If we have a Pro serial number, store it for later use
            if (!string.IsNullOrEmpty(licenseInfo.ProSerialNumber))
            {
                // Written only when a Pro serial exists; nothing removes the key when it is
                // absent.
                state.Metadata["ProSerialNumber"] = licenseInfo.ProSerialNumber;
            }

            // GetStateAsync then UpdateStateAsync is the pattern each handler here repeats: read
            // the state, change fields, write it back.
            await SetupService.UpdateStateAsync(state);
        }
        catch (Exception ex)
        {
            // The exception goes only to the log; the user sees the fixed text below.
            Logger.LogError(ex, "Error validating Classic license");
            // The error text appears alone when licenseInfo is still null, and under the license
            // card when the failure happens after licenseInfo was built.
            errorMessage = "An error occurred while validating your license. Please try again.";
        }
        finally
        {
            // Runs on redirect, success and failure alike, so the progress bar never stays up
            // after initialization ends.
            isLoading = false;
        }
    }

    private void GoBack()
    {
        // Leaves without storing anything. State saved during initialization stays as written.
        Navigation.NavigateTo("/setup/welcome");
    }

    private void UseDifferentLicense()
    {
        // Same target as the redirect used when no Classic license is detected.
        Navigation.NavigateTo("/setup/license");
    }

    private async Task ConfirmAndInstallPro()
    {
        // Repeats the condition under which BuildCardActions shows this button, so a click without
        // a valid validation result does nothing.
        if (licenseInfo == null || validationResult?.IsValid != true) return;

        // The callback targets this component, so it re-renders when the handler's first await
        // yields. The spinner and disabled buttons appear while storing runs.
        isProcessing = true;

        try
        {
            // Store the license
            await LicenseService.StoreLicenseAsync(licenseInfo.SerialNumber ?? string.Empty, licenseInfo);

            // Update setup state
            var state = await SetupService.GetStateAsync();
            // Stores the instance carrying the portal's features, expiry and Pro serial alongside
            // the detected fields.
            state.License = licenseInfo;
            await SetupService.UpdateStateAsync(state);

            // Logged only after both the store and the state update succeed.
            Logger.LogInformation("License confirmed and stored, continuing to Pro install");

            // Navigate to workloads selection
            Navigation.NavigateTo("/setup/workloads");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error storing license");
            errorMessage = "Failed to save license information. Please try again.";
            // Re-enables the buttons for a retry. Because licenseInfo is set, the error renders
            // under the card.
            isProcessing = false;
        }
    }

    private async Task ConfirmAndMonitorOnly()
    {
        // Same guard as ConfirmAndInstallPro.
        if (licenseInfo == null || validationResult?.IsValid != true) return;

        isProcessing = true;

        try
        {
            // Store the license info (without Pro serial - user chose not to install Pro)
            await LicenseService.StoreLicenseAsync(licenseInfo.SerialNumber ?? string.Empty, licenseInfo);

            // Update setup state for monitor-only installation
            var state = await SetupService.GetStateAsync();
            state.License = licenseInfo;
            // Marks this path as a Classic-only installation, unlike the Pro path, which leaves
            // Type untouched.
            state.Type = InstallationType.ClassicOnly;

            // Mark as complete since no Pro installation needed
            await SetupService.UpdateStateAsync(state);
            // Called after the update, so a failure there skips completion and the user stays on
            // this page with the error.
            await SetupService.CompleteSetupAsync();

            Logger.LogInformation("Classic monitor-only path chosen, setup marked complete");

            // Go directly to completion
            Navigation.NavigateTo("/setup/complete");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error completing monitor-only setup");
            errorMessage = "Failed to complete setup. Please try again.";
            // Same recovery as the Pro path: buttons re-enable and the error shows under the card.
            isProcessing = false;
        }
    }

    /// <summary>
    /// Renders the license card with its actions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position and stay unique across this method and
        // its helpers, which the render diff relies on. Numbers skipped here, 8 to 84, 129 to 135
        // and 88 to 128, are used by BuildCardContent and BuildCardActions. A new element needs an unused
        // number rather than a renumbering.
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.ExtraLarge);
        builder.AddComponentParameter(2, "Class", "mt-8");
        // Each ChildContent lambda runs when its child component renders, not at this call.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudCard>(4);
            container.AddAttribute(5, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardContent>(6);
                // Cast as a method group, so BuildCardContent reads the fields at the time
                // MudCardContent renders.
                card.AddAttribute(7, "ChildContent", (RenderFragment)BuildCardContent);
                card.CloseComponent();
                // Sequence 85 sits between the content range ending at 84 and the actions starting
                // at 86.
                card.AddMarkupContent(85, "\r\n        \r\n        ");
                card.OpenComponent<MudCardActions>(86);
                card.AddAttribute(87, "ChildContent", (RenderFragment)BuildCardActions);
                card.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.h4);
        builder.AddComponentParameter(10, "Class", "mb-4");
        builder.AddAttribute(11, "ChildContent", Text(12, "Confirm License Information"));
        builder.CloseComponent();

        // Only one branch shows, in this order: loading, then the license card, then the error.
        // With a license built, an error shows under its card.
        if (isLoading)
        {
            builder.OpenComponent<MudProgressLinear>(13);
            builder.AddComponentParameter(14, "Indeterminate", true);
            builder.AddComponentParameter(15, "Class", "mb-4");
            builder.CloseComponent();
            builder.AddMarkupContent(16, "\r\n                ");
            builder.OpenComponent<MudText>(17);
            builder.AddComponentParameter(18, "Align", Align.Center);
            builder.AddAttribute(19, "ChildContent", Text(20, "Validating license with portal..."));
            builder.CloseComponent();
        }
        else if (licenseInfo != null)
        {
            // Locals are captured by the table and alert lambdas, which the child components
            // invoke during their own render.
            var license = licenseInfo;
            var result = validationResult;
            var hasProSerial = !string.IsNullOrEmpty(license.ProSerialNumber);

            // AddAlert takes 21 to 26, and the text fragment uses 27, the first number after that
            // range.
            AddAlert(builder, 21, Severity.Success, Text(27, "Found existing Eclipse Classic license"));

            builder.OpenComponent<MudSimpleTable>(28);
            builder.AddComponentParameter(29, "Class", "mb-4");
            builder.AddComponentParameter(30, "Hover", true);
            builder.AddComponentParameter(31, "Dense", true);
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(table =>
            {
                table.OpenElement(33, "tbody");
                // Each row takes four numbers, so rows start at 34, 38, 42, 46 and 50, and skipped
                // optional rows leave gaps.
                AddRow(table, 34, "Company Name:", license.CompanyName);
                if (!string.IsNullOrEmpty(license.CompanyLocation))
                {
                    AddRow(table, 38, "Location:", license.CompanyLocation);
                }
                AddRow(table, 42, "Classic Serial Number:", license.SerialNumber);
                if (hasProSerial)
                {
                    AddRow(table, 46, "Pro Serial Number:", license.ProSerialNumber);
                }
                // Trace: with a Pro serial this reads "Eclipse Classic with Pro"; without one,
                // "Eclipse Classic ".
                AddRow(table, 50, "License Type:", "Eclipse Classic " + (hasProSerial ? "with Pro" : ""));
                table.CloseElement();
            }));
            builder.CloseComponent();

            // A null result means validation threw. Then neither alert renders, only the
            // instruction text and the error.
            if (result != null && result.IsValid)
            {
                AddAlert(builder, 55, Severity.Success, content =>
                {
                    content.AddContent(61, "This license is authorized to install Eclipse Pro components.");
                    if (hasProSerial)
                    {
                        // Raw markup for the line break, then the label and serial are wrapped in
                        // a strong element.
                        content.AddMarkupContent(62, "<br>");
                        content.OpenElement(63, "strong");
                        content.AddContent(64, "Your Pro serial number is: ");
                        content.AddContent(65, license.ProSerialNumber);
                        content.CloseElement();
                    }
                });
            }
            else if (result != null && !result.IsValid)
            {
                // Falls back to fixed text when the result carries no error message.
                AddAlert(builder, 66, Severity.Error,
                    Text(72, result.ErrorMessage ?? "This license is not authorized for Eclipse Pro."));
            }

            builder.OpenComponent<MudText>(73);
            builder.AddComponentParameter(74, "Typo", Typo.body2);
            builder.AddComponentParameter(75, "Class", "mb-4");
            builder.AddAttribute(76, "ChildContent", Text(77, "How would you like to proceed with this license?"));
            builder.CloseComponent();

            // Uses 129 to 135, numbers outside BuildCardContent's 8 to 84 range, so they cannot
            // collide with the earlier alerts.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                AddAlert(builder, 129, Severity.Error, Text(135, errorMessage));
            }
        }
        else if (!string.IsNullOrEmpty(errorMessage))
        {
            // Reached when initialization failed before licenseInfo was built, for example when
            // detection itself threw.
            AddAlert(builder, 78, Severity.Error, Text(84, errorMessage));
        }
    }

    private void BuildCardActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(88);
        // Back renders in every state, including loading and error, so the user can always leave.
        builder.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddAttribute(90, "ChildContent", Text(91, "Back"));
        builder.CloseComponent();
        builder.AddMarkupContent(92, "\r\n            ");
        builder.OpenComponent<MudSpacer>(93);
        builder.CloseComponent();

        // Same test as the handler guards. The three proceed buttons appear only for a built
        // license with a valid result.
        if (licenseInfo != null && validationResult?.IsValid == true)
        {
            builder.OpenComponent<MudButton>(94);
            builder.AddComponentParameter(95, "Color", Color.Secondary);
            builder.AddComponentParameter(96, "Variant", Variant.Text);
            builder.AddComponentParameter(97, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UseDifferentLicense));
            builder.AddAttribute(98, "ChildContent", Text(99, "Use Different License"));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(100);
            builder.AddComponentParameter(101, "Color", Color.Default);
            builder.AddComponentParameter(102, "Variant", Variant.Outlined);
            builder.AddComponentParameter(103, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAndMonitorOnly));
            // Both confirm buttons share one flag, so starting either action blocks the other.
            builder.AddComponentParameter(104, "Disabled", isProcessing);
            builder.AddComponentParameter(105, "Class", "mr-2");
            builder.AddAttribute(106, "ChildContent", ProcessingLabel(107, "Monitor Classic Only"));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(112);
            builder.AddComponentParameter(113, "Color", Color.Primary);
            builder.AddComponentParameter(114, "Variant", Variant.Filled);
            builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAndInstallPro));
            builder.AddComponentParameter(116, "Disabled", isProcessing);
            builder.AddAttribute(117, "ChildContent", ProcessingLabel(118, "Install Eclipse Pro"));
            builder.CloseComponent();
        }
        else if (licenseInfo != null && validationResult?.IsValid == false)
        {
            // With an invalid result this is the only way forward besides Back. With a null result
            // neither branch runs, leaving Back alone.
            builder.OpenComponent<MudButton>(123);
            builder.AddComponentParameter(124, "Color", Color.Primary);
            builder.AddComponentParameter(125, "Variant", Variant.Filled);
            builder.AddComponentParameter(126, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UseDifferentLicense));
            builder.AddAttribute(127, "ChildContent", Text(128, "Enter Different License"));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Uses five consecutive numbers. For example, 107 covers 107 to 111, which is why the next
    /// button starts at 112.
    /// </summary>
    private RenderFragment ProcessingLabel(int sequence, string label) => content =>
    {
        if (isProcessing)
        {
            content.OpenComponent<MudProgressCircular>(sequence);
            content.AddComponentParameter(sequence + 1, "Size", Size.Small);
            content.AddComponentParameter(sequence + 2, "Indeterminate", true);
            content.AddComponentParameter(sequence + 3, "Class", "mr-2");
            content.CloseComponent();
        }
        // The label keeps sequence + 4 whether or not the spinner renders. Toggling isProcessing
        // then adds or removes only the spinner frames.
        content.AddContent(sequence + 4, label);
    };

    /// <summary>
    /// Takes one sequence number. A null text renders as empty.
    /// </summary>
    private static RenderFragment Text(int sequence, string? text) => content => content.AddContent(sequence, text);

    /// <summary>
    /// Uses sequence to sequence + 5. By convention callers number their content from sequence + 6,
    /// so 55 leads to 61 to 65.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, Severity severity, RenderFragment content)
    {
        builder.OpenComponent<MudAlert>(sequence);
        builder.AddComponentParameter(sequence + 1, "Severity", severity);
        builder.AddComponentParameter(sequence + 2, "Class", "mb-4");
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudText>(sequence + 4);
            alert.AddAttribute(sequence + 5, "ChildContent", content);
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void AddRow(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        builder.OpenElement(sequence, "tr");
        // The label goes in as raw markup inside strong, while the value below is added as text
        // and therefore encoded.
        builder.AddMarkupContent(sequence + 1, "<td><strong>" + label + "</strong></td>");
        builder.OpenElement(sequence + 2, "td");
        builder.AddContent(sequence + 3, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Applied to the page so it renders in interactive server mode, which the button OnClick
    /// callbacks need to run.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
