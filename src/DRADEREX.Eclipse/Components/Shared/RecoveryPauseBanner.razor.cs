/*
 * Shows a warning banner while the recovery pause service reports a pause, and renders nothing
 * otherwise. UpdatePauseState copies the service's pause info into four fields. It runs at
 * initialisation, on each PauseStateChanged event, on a 30-second timer and after each button
 * action, and rendering reads only those fields. Resume and Pause Indefinitely appear only for a
 * locally set pause, and both call SetLocalPauseAsync. Dispose must unhook the event and stop the
 * timer, because both reach back into this component.
 */
using DRADEREX.Eclipse.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace DRADEREX.Eclipse.Components.Shared
{
    public class RecoveryPauseBanner : ComponentBase, IDisposable
    {
        /// <summary>
        /// MudBlazor takes icons as strings of SVG child elements, so this is passed straight to
        /// MudAlert's Icon parameter.
        /// </summary>
        private const string PauseIcon =
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M11,16H9V8h2V16z M15,16h-2V8h2V16z\"/></g></g>";

        private const string UpgradeIcon =
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 1.01L7 1c-1.1 0-2 .9-2 2v18c0 1.1.9 2 2 2h10c1.1 0 2-.9 2-2V3c0-1.1-.9-1.99-2-1.99zM17 19H7V5h10v14zm-1-6h-3V8h-2v5H8l4 4 4-4z\"/>";

        [Inject]
        private ILogger<RecoveryPauseBanner> Logger { get; set; } = null!;

        [Inject]
        private ISnackbar Snackbar { get; set; } = null!;

        [Inject]
        private IRecoveryPauseService RecoveryPauseService { get; set; } = null!;

        /// <summary>
        /// Snapshot of the service's pause info: only UpdatePauseState writes these fields, and
        /// only rendering reads them.
        /// </summary>
        private bool _isPaused;
        private DateTime? _pausedUntil;
        private string? _reason;
        private RecoveryPauseSource _source;
        /// <summary>
        /// Created in OnInitialized and released in Dispose; its Elapsed handler runs on a
        /// thread-pool thread, not on the renderer's context.
        /// </summary>
        private System.Timers.Timer? _refreshTimer;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The component stays alive while it renders nothing, so a later state change can
            // still bring the banner back.
            if (!_isPaused)
                return;

            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Warning);
            builder.AddComponentParameter(2, "Class", "mb-4");
            builder.AddComponentParameter(3, "Icon", PauseIcon);
            builder.AddComponentParameter(4, "Dense", true);
            // The body is handed to MudAlert as a RenderFragment, so RenderBannerContent runs when
            // MudAlert renders its child content, not during this method.
            builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderBannerContent);
            builder.CloseComponent();
        }

        private void RenderBannerContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex justify-content-between align-items-center");

            builder.OpenElement(8, "div");
            builder.AddMarkupContent(9, "<strong>Recovery Paused:</strong> \r\n                Auto-restart is disabled");
            // ToLocalTime runs on the server, so the time shown is in the host's zone rather than
            // the browser's; with no end time the sentence ends right after "disabled".
            builder.AddContent(10, _pausedUntil.HasValue ? $" until {_pausedUntil.Value.ToLocalTime():g}" : "");
            builder.AddMarkupContent(11, ".\r\n");
            if (!string.IsNullOrEmpty(_reason))
            {
                builder.AddContent(12, " Reason: ");
                builder.AddContent(13, _reason);
            }
            // The source decides the suffix: Portal and Upgrade get explanatory text, and only
            // Local gets action buttons.
            if (_source == RecoveryPauseSource.Portal)
            {
                builder.AddContent(14, " (Set by Portal - Contact Support)");
            }
            if (_source == RecoveryPauseSource.Upgrade)
            {
                builder.OpenComponent<MudIcon>(15);
                builder.AddComponentParameter(16, "Icon", UpgradeIcon);
                builder.AddComponentParameter(17, "Class", "ml-2");
                builder.AddComponentParameter(18, "Style", "font-size: 1rem; vertical-align: middle;");
                builder.CloseComponent();
                builder.AddContent(19, " (System upgrade in progress - will resume automatically)");
            }
            builder.CloseElement();

            // Controls are offered only for a local pause, because both buttons act through
            // SetLocalPauseAsync.
            if (_source == RecoveryPauseSource.Local)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "d-flex gap-2");

                builder.OpenComponent<MudButton>(22);
                builder.AddComponentParameter(23, "Variant", Variant.Text);
                builder.AddComponentParameter(24, "Color", Color.Warning);
                builder.AddComponentParameter(25, "Size", Size.Small);
                builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResumeRecovery));
                builder.AddAttribute(27, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(28, "\r\n                        Resume\r\n                    ")));
                builder.CloseComponent();

                // Pause Indefinitely appears only when the pause has an end time to remove.
                if (_pausedUntil.HasValue)
                {
                    builder.OpenComponent<MudButton>(29);
                    builder.AddComponentParameter(30, "Variant", Variant.Text);
                    builder.AddComponentParameter(31, "Color", Color.Warning);
                    builder.AddComponentParameter(32, "Size", Size.Small);
                    builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PauseIndefinitely));
                    builder.AddAttribute(34, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(35, "\r\n                            Pause Indefinitely\r\n                        ")));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Reading state before subscribing means the first render already reflects the current
            // pause.
            UpdatePauseState();
            RecoveryPauseService.PauseStateChanged += OnPauseStateChanged;

            // Refresh display every 30 seconds to update remaining time
            _refreshTimer = new System.Timers.Timer(30000);
            // Because Elapsed fires off the renderer's context, RefreshState pushes the re-render
            // through InvokeAsync.
            _refreshTimer.Elapsed += async (sender, e) => await RefreshState();
            _refreshTimer.Start();
        }

        private async Task RefreshState()
        {
            UpdatePauseState();
            await InvokeAsync(StateHasChanged);
        }

        private void UpdatePauseState()
        {
            var info = RecoveryPauseService.GetPauseInfo();
            _isPaused = info.IsPaused;
            _pausedUntil = info.PausedUntil;
            _reason = info.Reason;
            _source = info.Source;
        }

        private void OnPauseStateChanged(object? sender, RecoveryPauseChangedEventArgs e)
        {
            UpdatePauseState();
            // Not awaited, because the event handler is synchronous: the re-render is queued on
            // the renderer's dispatcher and the handler returns at once.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// On success the fields are re-read and a toast is shown, and the EventCallback bound to
        /// this component re-renders it once the task completes. A failure is logged and reported
        /// by toast, and the displayed state is left unchanged.
        /// </summary>
        private async Task ResumeRecovery()
        {
            try
            {
                await RecoveryPauseService.SetLocalPauseAsync(false, "Manually resumed via UI");
                UpdatePauseState();
                Snackbar.Add("Recovery resumed", Severity.Success);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to resume recovery");
                Snackbar.Add("Failed to resume recovery", Severity.Error);
            }
        }

        /// <summary>
        /// Same flow as ResumeRecovery, but it asks the service to set the local pause with its own
        /// reason text.
        /// </summary>
        private async Task PauseIndefinitely()
        {
            try
            {
                await RecoveryPauseService.SetLocalPauseAsync(true, "Paused indefinitely via UI");
                UpdatePauseState();
                Snackbar.Add("Recovery paused indefinitely", Severity.Info);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to pause recovery indefinitely");
                Snackbar.Add("Failed to pause recovery indefinitely", Severity.Error);
            }
        }

        public void Dispose()
        {
            // The service's event holds a reference to this component; without unsubscribing, the
            // service would keep calling into a disposed component.
            RecoveryPauseService.PauseStateChanged -= OnPauseStateChanged;
            _refreshTimer?.Stop();
            _refreshTimer?.Dispose();
        }
    }
}
