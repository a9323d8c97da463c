/*
 * Renders a page heading block inside one "page-header" div: a title, an optional subtitle in the
 * secondary text color, and an optional actions area placed beside the title group. Only Title is
 * always rendered; an empty Subtitle and a null Actions add no markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace DRADEREX.Eclipse.Components.Shared;

public class PageHeader : ComponentBase
{
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Subtitle { get; set; }
    [Parameter] public RenderFragment Actions { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header");

        builder.OpenElement(2, "div");

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.h4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, Title)));
        builder.CloseComponent();

        // Null and empty both skip the subtitle, so passing "" behaves like not passing it.
        if (!string.IsNullOrEmpty(Subtitle))
        {
            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(9, "Style", "color: var(--mud-palette-text-secondary);");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, Subtitle)));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // The wrapper div is emitted only when a fragment is given, so no empty actions container
        // appears in the header.
        if (Actions != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "page-header-actions");
            builder.AddContent(14, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
