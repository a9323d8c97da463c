/*
 * Shows release notes for a software model since a given version as expandable panels, fetched
 * from the portal API and rendered from Markdown. OnParametersSetAsync runs LoadReleaseNotes only
 * when both parameters are non-blank. LoadReleaseNotes first checks a process-wide cache keyed by
 * model and version; otherwise it calls the API, stores the result and sets the loading and error
 * flags. Rendering picks one of four states: spinner, error alert, empty message or release list.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services.Licensing;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace DRADEREX.Eclipse.Components.Shared
{
    /// <summary>
    /// Applies the interactive server render mode through the nested attribute class, so the
    /// component always runs interactively on the server.
    /// </summary>
    [ReleaseNotesPanel.InteractiveServerRenderMode]
    public class ReleaseNotesPanel : ComponentBase
    {
        [Inject]
        private ILogger<ReleaseNotesPanel> Logger { get; set; } = null!;

        [Inject]
        private IPortalApiClient PortalApiClient { get; set; } = null!;

        [Parameter]
        public string SwModel { get; set; } = "";

        [Parameter]
        public string SinceVersion { get; set; } = "";

        /// <summary>
        /// _loading starts true, so any render that happens before a load finishes shows the
        /// spinner rather than the empty message.
        /// </summary>
        private List<ReleaseNoteEntry> _releases = new();
        private bool _loading = true;
        private bool _error;

        /// <summary>
        /// Shared by all instances. DisableHtml stops raw HTML in the Markdown from passing
        /// through, which matters because the output is inserted as a MarkupString.
        /// </summary>
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .DisableHtml()
            .Build();

        /// <summary>
        /// Static, so entries are shared by every instance in the process; no entry is ever
        /// removed, and its age alone decides whether it is reused.
        /// </summary>
        private static readonly Dictionary<string, (DateTime FetchedAt, List<ReleaseNoteEntry> Releases)> Cache = new();
        private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(1);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Elevation", 2);
            builder.AddComponentParameter(2, "Class", "pa-4 mt-4");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderPanelContent);
            builder.CloseComponent();
        }

        private void RenderPanelContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(4);
            builder.AddComponentParameter(5, "Typo", Typo.h6);
            builder.AddComponentParameter(6, "Class", "mb-3");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(b => b.AddContent(8, "Release Notes")));
            builder.CloseComponent();

            if (_loading)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "d-flex align-center justify-center pa-4");
                builder.OpenComponent<MudProgressCircular>(11);
                builder.AddComponentParameter(12, "Size", Size.Small);
                builder.AddComponentParameter(13, "Indeterminate", true);
                builder.AddComponentParameter(14, "Class", "me-3");
                builder.CloseComponent();
                builder.AddMarkupContent(15, "\r\n            ");
                builder.OpenComponent<MudText>(16);
                builder.AddAttribute(17, "ChildContent", (RenderFragment)(b => b.AddContent(18, "Loading release notes...")));
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            if (_error)
            {
                builder.OpenComponent<MudAlert>(19);
                builder.AddComponentParameter(20, "Severity", Severity.Warning);
                builder.AddComponentParameter(21, "Dense", true);
                builder.AddAttribute(22, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(23, "\r\n            Unable to load release notes. Please try again later.\r\n        ")));
                builder.CloseComponent();
                return;
            }

            // Reached only when loading is done and there is no error, so an empty list means the
            // fetch returned nothing or a parameter was blank.
            if (_releases.Count == 0)
            {
                builder.OpenComponent<MudText>(24);
                builder.AddComponentParameter(25, "Color", Color.Secondary);
                builder.AddAttribute(26, "ChildContent", (RenderFragment)(b => b.AddContent(27, "No new release notes available.")));
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudExpansionPanels>(28);
            builder.AddComponentParameter(29, "MultiExpansion", true);
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(panels =>
            {
                foreach (var release in _releases)
                {
                    RenderRelease(panels, release);
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The date uses the MMM dd, yyyy pattern, with the month abbreviation taken from the
        /// current culture.
        /// </summary>
        private static void RenderRelease(RenderTreeBuilder builder, ReleaseNoteEntry release)
        {
            builder.OpenComponent<MudExpansionPanel>(31);
            builder.AddAttribute(32, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenElement(33, "div");
                title.AddAttribute(34, "class", "d-flex align-center gap-3");

                title.OpenComponent<MudText>(35);
                title.AddComponentParameter(36, "Typo", Typo.subtitle1);
                title.AddAttribute(37, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(38, "strong");
                    text.AddContent(39, release.SoftwareVersion);
                    text.CloseElement();
                }));
                title.CloseComponent();

                title.AddMarkupContent(40, "\r\n                            ");

                title.OpenComponent<MudText>(41);
                title.AddComponentParameter(42, "Typo", Typo.button);
                title.AddComponentParameter(43, "Color", Color.Secondary);
                title.AddAttribute(44, "ChildContent", (RenderFragment)(text => text.AddContent(45, release.ReleaseDate.ToString("MMM dd, yyyy"))));
                title.CloseComponent();

                title.CloseElement();
            }));
            // Wrapping the HTML in MarkupString makes it render as elements instead of escaped
            // text.
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(body => body.AddContent(47, (MarkupString)RenderMarkdown(release.ReleaseNotesMarkdown))));
            builder.CloseComponent();
        }

        protected override async Task OnParametersSetAsync()
        {
            // A blank parameter skips the fetch and clears loading but keeps whatever releases and
            // error flag are already held; on first use this shows the empty message.
            if (string.IsNullOrWhiteSpace(SwModel) || string.IsNullOrWhiteSpace(SinceVersion))
            {
                _loading = false;
                return;
            }

            await LoadReleaseNotes();
        }

        private async Task LoadReleaseNotes()
        {
            // For example, model "X1" since version "2.0" gives the key "X1_2.0".
            var cacheKey = $"{SwModel}_{SinceVersion}";

            // Check cache while holding the lock but don't await inside it
            lock (Cache)
            {
                // A hit under one hour old is reused as-is and no request is made: an entry
                // fetched 59 minutes ago is reused, but one fetched 61 minutes ago triggers a new
                // fetch.
                if (Cache.TryGetValue(cacheKey, out var cached))
                {
                    var age = DateTime.UtcNow - cached.FetchedAt;
                    if (age < CacheDuration)
                    {
                        _releases = cached.Releases;
                        _loading = false;
                        _error = false;
                        return;
                    }
                }
            }

            try
            {
                _loading = true;
                _error = false;
                // Renders before the await so the spinner also appears on later parameter changes,
                // when an earlier load has already set _loading to false.
                StateHasChanged();

                var response = await PortalApiClient.GetReleaseNotesAsync(SwModel, SinceVersion);

                // A null Releases value becomes an empty list, so neither rendering nor the cache
                // ever holds null.
                _releases = response.Releases ?? new List<ReleaseNoteEntry>();

                // Cache the result under a synchronous lock
                lock (Cache)
                {
                    // The same list instance is stored in the cache and kept in _releases, so
                    // later cache hits give other instances this very list.
                    Cache[cacheKey] = (DateTime.UtcNow, _releases);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load release notes for {SwModel} since {SinceVersion}", SwModel, SinceVersion);
                // Nothing is cached on failure, so the next parameter set calls the API again.
                _error = true;
                _releases = new();
            }
            finally
            {
                // Runs after success or failure, so the spinner is replaced once the lifecycle
                // re-renders after OnParametersSetAsync completes.
                _loading = false;
            }
        }

        private static string RenderMarkdown(string? markdown)
        {
            // Blank or null Markdown gives an empty panel body without going through the pipeline.
            if (string.IsNullOrWhiteSpace(markdown))
                return "";
            return Markdown.ToHtml(markdown, Pipeline);
        }

        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            /// <summary>
            /// Returns the framework's shared InteractiveServer mode, which the attribute applies
            /// to the class.
            /// </summary>
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
