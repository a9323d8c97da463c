/*
 * Builds a MudBlazor dialog by hand with a render tree. It asks the user whether to update one
 * workload or all of them. The host passes in UpdatableCount and WorkloadId and hands down the
 * dialog instance as a cascading value. The three render methods fill the dialog's title, body and
 * action slots. The user's choice comes back through that instance: Cancel gives a canceled
 * result, and the two update buttons close with Ok carrying "single" or "all".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DRADEREX.Eclipse.Components.Shared;

/// <summary>
/// Dialog that is shown when a single workload update check completes
/// and other workloads also have updates available.
/// </summary>
public class UpdateAllPromptDialog : ComponentBase
{
    /// <summary>
    /// SVG inner markup passed as a string, reused both as the title icon and as the Update All
    /// button's start icon.
    /// </summary>
    private const string UpdateIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 1.01L7 1c-1.1 0-2 .9-2 2v18c0 1.1.9 2 2 2h10c1.1 0 2-.9 2-2V3c0-1.1-.9-1.99-2-1.99zM17 19H7V5h10v14zm-1-6h-3V8h-2v5H8l4 4 4-4z\"/>";

    /// <summary>
    /// Cascaded from the dialog host; the null! initializer means the button handlers assume it was
    /// set before any click.
    /// </summary>
    [CascadingParameter]
    private MudBlazor.IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// The number of workloads that have updatable releases (including the one just checked).
    /// </summary>
    [Parameter]
    public int UpdatableCount { get; set; }

    /// <summary>
    /// Each RenderFragment gets its own builder, so sequence numbers restart at 0 inside each one.
    /// They must stay constant and increasing for Blazor's diff to match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center");

        builder.OpenComponent<MudBlazor.MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", UpdateIcon);
        builder.AddComponentParameter(4, "Class", "me-2");
        builder.CloseComponent();

        // Literal whitespace gives the same spacing a Razor template would emit between the icon
        // and the heading text.
        builder.AddMarkupContent(5, "\r\n            ");

        builder.OpenComponent<MudBlazor.MudText>(6);
        builder.AddComponentParameter(7, "Typo", MudBlazor.Typo.h6);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(9, "Other Updates Available");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudText>(0);
        builder.AddComponentParameter(1, "Typo", MudBlazor.Typo.body1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
        {
            text.AddMarkupContent(3, "\r\n            There are ");
            // The count sits between two markup pieces, so UpdatableCount 3 renders "There are 3
            // workloads with updates available." Zero or one are not special-cased.
            text.AddContent(4, UpdatableCount);
            text.AddMarkupContent(5, " workloads with updates available.\r\n            It is recommended to update all workloads together for best compatibility.\r\n        ");
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudButton>(0);
        // Passing this as the receiver makes Blazor re-render this component after the handler
        // runs.
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(3, "Cancel");
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(4, "\r\n        ");

        builder.OpenComponent<MudBlazor.MudButton>(5);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateSingle));
        builder.AddComponentParameter(7, "Variant", MudBlazor.Variant.Outlined);
        builder.AddComponentParameter(8, "Color", MudBlazor.Color.Default);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(text =>
        {
            text.AddMarkupContent(10, "\r\n            Update Only ");
            // With the default empty WorkloadId the label reads just "Update Only ".
            text.AddContent(11, WorkloadId);
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(12, "\r\n        ");

        builder.OpenComponent<MudBlazor.MudButton>(13);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateAll));
        builder.AddComponentParameter(15, "Variant", MudBlazor.Variant.Filled);
        builder.AddComponentParameter(16, "Color", MudBlazor.Color.Primary);
        builder.AddComponentParameter(17, "StartIcon", UpdateIcon);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(text =>
        {
            text.AddMarkupContent(19, "\r\n            Update All\r\n        ");
        }));
        builder.CloseComponent();
    }

    private void Cancel()
    {
        // Gives a canceled result with no data, unlike the two update choices.
        MudDialog.Cancel();
    }

    private void UpdateSingle()
    {
        // A caller reading the result's Data must compare against these exact strings, "single"
        // here and "all" below.
        MudDialog.Close(MudBlazor.DialogResult.Ok("single"));
    }

    private void UpdateAll()
    {
        MudDialog.Close(MudBlazor.DialogResult.Ok("all"));
    }

    /// <summary>
    /// The internal workload ID name used by the Core, so DRADEREX
    /// knows which workload to update.
    /// </summary>
    [Parameter]
    public string WorkloadId { get; set; } = "";

}
