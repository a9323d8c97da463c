/*
 * Shows a modal dialog where the user types an emergency access code and sends it to a
 * browser-side script function for checking. The render tree is built by hand from the fields
 * _accessCode, _error and _isValidating, so a change to any of them shows on the next render.
 * Submit drives the flow: it clears the old error, marks validation in progress and awaits the
 * script result. It then either closes the dialog with an Ok result or stores a message for the
 * alert. Cancel closes the dialog through the cascaded dialog instance without a result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace DRADEREX.Eclipse.Components.Shared;

public class EmergencyAccessDialog : ComponentBase
{
    /// <summary>
    /// Supplied as a cascading value when MudBlazor opens this component as a dialog; Cancel and
    /// Submit use it to close the dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    [Inject] private ILogger<EmergencyAccessDialog> Logger { get; set; }
    
    [Inject] private Microsoft.JSInterop.IJSRuntime JSRuntime { get; set; }

    private string _accessCode = string.Empty;
    /// <summary>
    /// Null or empty means no alert is rendered; Submit sets it on failure and clears it at the
    /// start of each attempt.
    /// </summary>
    private string _error = null;
    /// <summary>
    /// True only while the script call is pending; it disables the text field and the Submit button
    /// and shows the spinner.
    /// </summary>
    private bool _isValidating = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that let the renderer match frames between renders,
        // so each must stay unique within this method when elements are added.
        builder.OpenComponent<MudBlazor.MudDialog>(0);

        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Emergency Access")));
            title.CloseComponent();
        }));

        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(7);
            content.AddComponentParameter(8, "Class", "mb-4");
            content.AddAttribute(9, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(10, "Enter an emergency access code from the DRADEREX Portal.")));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(11);
            content.AddComponentParameter(12, "Label", "Access Code");
            content.AddComponentParameter(13, "Variant", Variant.Outlined);
            content.AddComponentParameter(14, "AutoFocus", true);
            // Uppercase is only a display effect; the value sent to the script is the text exactly
            // as typed.
            content.AddComponentParameter(15, "Style", "text-transform: uppercase; letter-spacing: 4px;");
            content.AddComponentParameter(16, "MaxLength", 6);
            content.AddComponentParameter(17, "Disabled", _isValidating);
            content.AddComponentParameter(18, "Value", _accessCode);
            // Value is stored on every keystroke (Immediate) so the Submit button's enabled state
            // tracks the current text.
            content.AddComponentParameter(19, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => { _accessCode = value; }));
            content.AddComponentParameter(41, "Immediate", true);
            content.CloseComponent();

            // The alert exists only while an error message is set, so starting a new attempt
            // removes it.
            if (!string.IsNullOrEmpty(_error))
            {
                content.OpenComponent<MudAlert>(20);
                content.AddComponentParameter(21, "Severity", Severity.Error);
                content.AddComponentParameter(22, "Class", "mt-2");
                content.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, _error)));
                content.CloseComponent();
            }
        }));

        builder.AddAttribute(25, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(26);
            actions.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(30);
            actions.AddComponentParameter(31, "Color", Color.Primary);
            actions.AddComponentParameter(32, "Variant", Variant.Filled);
            actions.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // Whitespace counts as empty, so a code of "   " keeps Submit disabled, and the button
            // stays disabled while a request is pending, which blocks a second click.
            actions.AddComponentParameter(34, "Disabled", _isValidating || string.IsNullOrWhiteSpace(_accessCode));
            actions.AddAttribute(35, "ChildContent", (RenderFragment)(button =>
            {
                if (_isValidating)
                {
                    button.OpenComponent<MudProgressCircular>(36);
                    button.AddComponentParameter(37, "Size", Size.Small);
                    button.AddComponentParameter(38, "Indeterminate", true);
                    button.AddComponentParameter(39, "Class", "mr-2");
                    button.CloseComponent();
                }
                button.AddMarkupContent(40, "Submit");
            }));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }

    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Because the callback targets this component, Blazor re-renders at the first await, which
    /// shows the spinner, and again when the task finishes, which shows the outcome.
    /// </summary>
    private async Task Submit()
    {
        _error = null;
        _isValidating = true;

        try
        {
            // The script decides validity; any exception from this call, including a failed
            // interop call, is caught below instead of reaching the dialog.
            var result = await JSRuntime.InvokeAsync<EmergencyAccessJsResult>("submitEmergencyAccessCode", _accessCode);
            if (result.Success)
            {
                MudDialog.Close(DialogResult.Ok(true));
            }
            else
            {
                // A failure result without its own message falls back to a generic text.
                _error = result.Error ?? "Invalid or expired code";
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error submitting emergency access code");
            _error = "An unexpected error occurred";
        }
        finally
        {
            // Runs after success, failure and exceptions alike, so the field and button are
            // re-enabled once the attempt ends.
            _isValidating = false;
        }
    }

    /// <summary>
    /// Filled from the script's return value by JSON deserialization, so its property names must
    /// match the object the script returns.
    /// </summary>
    private class EmergencyAccessJsResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }
}
