/*
 * Renders a span whose class is built from Variant, with a dot span before Text, which is added as
 * escaped text. For example, Variant "ok" yields class "status-pill status-pill-ok", and the
 * default gives "status-pill-default".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DRADEREX.Eclipse.Components.Shared
{
    public class StatusPill : ComponentBase
    {
        [Parameter]
        public string Text { get; set; } = "";

        [Parameter]
        public string Variant { get; set; } = "default";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "status-pill status-pill-" + Variant);
            builder.AddMarkupContent(2, "<span class=\"status-dot\"></span>\r\n    ");
            builder.AddContent(3, Text);
            builder.CloseElement();
        }
    }
}
