/*
 * Renders a fixed reconnection dialog followed by a script tag, as one raw markup block with no
 * parameters or state. The dialog holds one paragraph or button per connection phase, and each is
 * tagged with a components-…-visible class. Which text is visible is therefore decided by CSS and
 * the loaded script, not by this component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DRADEREX.Eclipse.Components.Shared
{
    public class ReconnectModal : ComponentBase
    {
        /// <summary>
        /// The ids and class names follow Blazor's reconnect UI naming, such as
        /// components-reconnect-modal and components-seconds-to-next-attempt, so renaming them
        /// detaches the dialog from the styles and script that look them up. The Reload page button
        /// carries two visible classes so it appears in both the failed and resume-failed states.
        /// </summary>
        private const string DialogMarkup =
            "<dialog id=\"components-reconnect-modal\" data-nosnippet><div class=\"components-reconnect-container\"><div class=\"components-rejoining-animation\" aria-hidden=\"true\"><div></div>\r\n            <div></div></div>\r\n        <p class=\"components-reconnect-first-attempt-visible\">\r\n            Reconnecting to the supervisor...\r\n        </p>\r\n        <p class=\"components-reconnect-repeated-attempt-visible\">\r\n            Reconnecting in <span id=\"components-seconds-to-next-attempt\"></span> seconds...\r\n        </p>\r\n        <p class=\"components-reconnect-failed-visible\">\r\n            The supervisor isn't responding.<br>\r\n            Waiting for it to come back - this page will reload itself.\r\n        </p>\r\n        <p class=\"components-pause-visible\">\r\n            The session has been paused by the server.\r\n        </p>\r\n        <p class=\"components-resume-failed-visible\">\r\n            The previous session could not be resumed.<br>\r\n            Waiting for the supervisor - this page will reload itself.\r\n        </p>\r\n        <button id=\"components-reconnect-button\" class=\"components-reconnect-failed-visible\">\r\n            Retry now\r\n        </button>\r\n        <button id=\"components-resume-button\" class=\"components-pause-visible\">\r\n            Resume\r\n        </button>\r\n        <button id=\"components-reload-button\" class=\"components-reconnect-failed-visible components-resume-failed-visible\">\r\n            Reload page\r\n        </button></div></dialog>\r\n\r\n<script src=\"js/reconnect.js\"></script>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The whole string goes in as one markup frame, so the script tag is emitted as raw
            // HTML along with the dialog.
            builder.AddMarkupContent(0, DialogMarkup);
        }
    }
}
