/*
 * Renders a server-interactive test page that lists workloads and shows a rolling log of events.
 * Its buttons load, start and stop workloads, call an HTTP endpoint, raise a status notification
 * and throw an exception. Two in-memory lists hold the page state: _workloads feeds the table and
 * decides which buttons are enabled, and _events feeds the log panel. LoadWorkloads fills
 * _workloads from the registry, and notification handlers update it; these handlers are subscribed
 * in OnInitialized and removed in Dispose. Actions and notifications record what happened through
 * LogEvent, and the page redraws after button clicks or explicit StateHasChanged calls.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Components.Pages
{
    /// <summary>
    /// The Route attribute maps the page to /workload-test. InteractiveServerRenderMode resolves to
    /// the nested attribute class at the bottom, so the page runs interactively over a server
    /// circuit rather than as static HTML.
    /// </summary>
    [Route("/workload-test")]
    [InteractiveServerRenderMode]
    public class WorkloadTest : ComponentBase, IDisposable
    {
        /// <summary>
        /// The container fills these properties before OnInitialized runs, so the default! values
        /// are never read in normal use.
        /// </summary>
        [Inject]
        private ILogger<WorkloadTest> Logger { get; set; } = default!;
        
        [Inject]
        private IHttpClientFactory HttpClientFactory { get; set; } = default!;

        [Inject]
        private IWorkloadStateNotificationService NotificationService { get; set; } = default!;
        
        [Inject]
        private ISupervisorService SupervisorService { get; set; } = default!;
        
        [Inject]
        private IWorkloadRegistry WorkloadRegistry { get; set; } = default!;

        /// <summary>
        /// Each row mirrors one workload. Rows are replaced wholesale by LoadWorkloads and patched
        /// in place by the notification handlers, matched on WorkloadId.
        /// </summary>
        private List<WorkloadStateViewModel> _workloads = new();
        /// <summary>
        /// Newest entry first, capped at 50 by LogEvent.
        /// </summary>
        private List<EventViewModel> _events = new();

        /// <summary>
        /// The markup is built by hand. Each sequence number must stay fixed to its source
        /// position, because the diffing algorithm matches frames by these numbers between renders.
        /// Code inside the loops reuses the same numbers for every item, which is expected.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h1>Workload Test - Server-side Blazor</h1>\r\n\r\n");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "row");

            // Actions column
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-md-6");
            builder.AddMarkupContent(5, "<h3>Actions</h3>\r\n        ");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "btn-group-vertical");
            builder.AddAttribute(8, "role", "group");

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn btn-info");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadWorkloads));
            builder.AddMarkupContent(12, "\r\n                Load Workloads\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n            ");

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "btn btn-success");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartFirstWorkload));
            // A bool attribute value of false makes Blazor omit the attribute, so the button is
            // enabled exactly when at least one row exists.
            builder.AddAttribute(17, "disabled", !_workloads.Any());
            builder.AddMarkupContent(18, "\r\n                Start First Workload\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n            ");

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "btn btn-warning");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopFirstRunningWorkload));
            // This reads the cached Status values, so the button turns on only after a
            // notification or a reload marks some row as Running.
            builder.AddAttribute(23, "disabled", !_workloads.Any(w => w.Status == WorkloadStatus.Running));
            builder.AddMarkupContent(24, "\r\n                Stop First Running Workload\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n            ");

            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn btn-secondary");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestApiCall));
            builder.AddMarkupContent(29, "\r\n                Test API Call\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n            ");

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "btn btn-primary");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestEventSystem));
            builder.AddMarkupContent(34, "\r\n                Test Event System\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(35, "\r\n            ");

            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "btn btn-danger");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestRaygun));
            builder.AddMarkupContent(39, "\r\n                Test Raygun (Throw Exception)\r\n            ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n    \r\n    ");

            // Events column
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col-md-6");
            builder.AddMarkupContent(43, "<h3>Events</h3>\r\n        ");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "style", "max-height: 300px; overflow-y: auto; border: 1px solid #ccc; padding: 10px; font-family: monospace; font-size: 0.8em;");
            // Entries render newest first, because LogEvent inserts at index 0.
            foreach (var evt in _events)
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "mb-1");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "badge bg-secondary");
                builder.AddContent(50, evt.Timestamp.ToString("HH:mm:ss.fff"));
                builder.CloseElement();
                builder.AddMarkupContent(51, "\r\n                    ");
                builder.OpenElement(52, "strong");
                builder.AddContent(53, evt.Type);
                builder.AddContent(54, ":");
                builder.CloseElement();
                builder.AddContent(55, " ");
                builder.AddContent(56, evt.Message);
                builder.CloseElement();
            }
            if (!_events.Any())
            {
                builder.AddMarkupContent(57, "<p class=\"text-muted\">No events yet...</p>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n\r\n<hr>\r\n\r\n");

            // Workloads table
            builder.AddMarkupContent(59, "<h3>Current Workloads</h3>\r\n");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "table-responsive");
            builder.OpenElement(62, "table");
            builder.AddAttribute(63, "class", "table table-striped");
            builder.AddMarkupContent(64, "<thead><tr><th>Workload ID</th>\r\n                <th>Status</th>\r\n                <th>Process ID</th>\r\n                <th>Start Time</th>\r\n                <th>Last Updated</th></tr></thead>\r\n        ");
            builder.OpenElement(65, "tbody");
            foreach (var workload in _workloads)
            {
                builder.OpenElement(66, "tr");
                builder.OpenElement(67, "td");
                builder.AddContent(68, workload.WorkloadId);
                builder.CloseElement();
                builder.AddMarkupContent(69, "\r\n                    ");
                builder.OpenElement(70, "td");
                builder.OpenElement(71, "span");
                builder.AddAttribute(72, "class", "badge " + GetStatusBadgeClass(workload.Status));
                builder.AddContent(73, workload.Status);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(74, "\r\n                    ");
                builder.OpenElement(75, "td");
                // A null ProcessId or StartTime shows "-" in the cell instead of an empty cell.
                builder.AddContent(76, workload.ProcessId?.ToString() ?? "-");
                builder.CloseElement();
                builder.AddMarkupContent(77, "\r\n                    ");
                builder.OpenElement(78, "td");
                builder.AddContent(79, workload.StartTime?.ToString("HH:mm:ss") ?? "-");
                builder.CloseElement();
                builder.AddMarkupContent(80, "\r\n                    ");
                builder.OpenElement(81, "td");
                builder.AddContent(82, workload.LastUpdated.ToString("HH:mm:ss.fff"));
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!_workloads.Any())
            {
                builder.AddMarkupContent(83, "<tr><td colspan=\"5\" class=\"text-center text-muted\">No workloads loaded. Click \"Load Workloads\" to refresh.</td></tr>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Subscribing here pairs with the unsubscribes in Dispose. The first LoadWorkloads call
        /// fills the table before the first render.
        /// </summary>
        protected override void OnInitialized()
        {
            LogEvent("System", "Component initialized");

            // Subscribe to workload state updates
            NotificationService.WorkloadStatusChanged += OnWorkloadStatusChanged;
            NotificationService.HealthCheckStatusChanged += OnHealthCheckStatusChanged;
            NotificationService.WorkloadRestarted += OnWorkloadRestarted;
            NotificationService.WorkloadStateUpdated += OnWorkloadStateUpdated;

            // Load initial data
            LoadWorkloads();
        }

        /// <summary>
        /// A status for an id that is not in _workloads is only logged. Unlike
        /// OnWorkloadStateUpdated, this handler never adds a row.
        /// </summary>
        private void OnWorkloadStatusChanged(string workloadId, WorkloadStatus status) => InvokeAsync(() =>
        {
            LogEvent("StatusChange", $"{workloadId} -> {status}");
            
            // Update the workload in our list if it exists
            var workload = _workloads.FirstOrDefault(w => w.WorkloadId == workloadId);
            if (workload != null)
            {
                workload.Status = status;
                workload.LastUpdated = DateTime.Now;
            }
            
            // Notification events may be raised off the renderer's synchronization context, so
            // each handler's work on the lists and its re-render are marshalled through
            // InvokeAsync. The returned task is not awaited, so render errors here do not reach
            // the notifier.
            StateHasChanged();
        });
        
        /// <summary>
        /// Health changes only reach the event log, because the table has no health column.
        /// </summary>
        private void OnHealthCheckStatusChanged(string workloadId, HealthStatus healthStatus) => InvokeAsync(() =>
        {
            LogEvent("HealthChange", $"{workloadId} -> {healthStatus}");
            StateHasChanged();
        });
        
        private void OnWorkloadRestarted(string workloadId, int restartCount) => InvokeAsync(() =>
        {
            LogEvent("Restart", $"{workloadId} restarted (count: {restartCount})");
            StateHasChanged();
        });

        /// <summary>
        /// Every field is overwritten from the incoming state. An unknown id becomes a new row at
        /// the end of the table, so notifications can grow the list between loads.
        /// </summary>
        private void OnWorkloadStateUpdated(WorkloadState workloadState) => InvokeAsync(() =>
        {
            LogEvent("StateUpdate", "Full update for " + workloadState.WorkloadId);
            
            // Update existing workload or add new one
            var existingWorkload = _workloads.FirstOrDefault(w => w.WorkloadId == workloadState.WorkloadId);
            if (existingWorkload != null)
            {
                existingWorkload.Status = workloadState.Status;
                existingWorkload.ProcessId = workloadState.ProcessId;
                existingWorkload.StartTime = workloadState.StartTime;
                existingWorkload.LastUpdated = DateTime.Now;
            }
            else
            {
                // Add new workload
                _workloads.Add(new WorkloadStateViewModel
                {
                    WorkloadId = workloadState.WorkloadId,
                    Status = workloadState.Status,
                    ProcessId = workloadState.ProcessId,
                    StartTime = workloadState.StartTime,
                    LastUpdated = DateTime.Now
                });
            }
            
            StateHasChanged();
        });

        /// <summary>
        /// GetWorkloads is called before Clear. If that call throws, the previous rows stay
        /// untouched. If GetWorkloadState throws partway through the loop, the list keeps only the
        /// rows added so far, and the error is logged.
        /// </summary>
        private void LoadWorkloads()
        {
            LogEvent("Action", "Loading workloads...");
            
            try
            {
                // Get all workloads from WorkloadRegistry
                var workloadDefinitions = WorkloadRegistry.GetWorkloads();
                
                // Clear existing workloads
                _workloads.Clear();
                
                // Check state for each workload using WorkloadRegistry
                foreach (var definition in workloadDefinitions)
                {
                    // One registry lookup runs per definition. The view model takes its id from
                    // the returned state, not from the definition.
                    var workloadState = WorkloadRegistry.GetWorkloadState(definition.Id);
                    
                    _workloads.Add(new WorkloadStateViewModel
                    {
                        WorkloadId = workloadState.WorkloadId,
                        Status = workloadState.Status,
                        ProcessId = workloadState.ProcessId,
                        StartTime = workloadState.StartTime,
                        LastUpdated = DateTime.Now
                    });
                }
                
                LogEvent("Success", $"Loaded {_workloads.Count} workloads");
            }
            catch (Exception ex)
            {
                LogEvent("Error", "Failed to load workloads: " + ex.Message);
                Logger.LogError(ex, "Failed to load workloads");
            }
            
            // This runs on success and on failure alike, so the log entries written above always
            // show.
            StateHasChanged();
        }

        /// <summary>
        /// The button is disabled when the list is empty, but the null check still covers a list
        /// that was emptied since the last render.
        /// </summary>
        private async Task StartFirstWorkload()
        {
            var firstWorkload = _workloads.FirstOrDefault();
            if (firstWorkload != null)
            {
                LogEvent("Action", $"Starting workload: {firstWorkload.WorkloadId} (current status: {firstWorkload.Status})");
                
                try
                {
                    LogEvent("Debug", "Calling SupervisorService.StartWorkloadAsync...");
                    await SupervisorService.StartWorkloadAsync(firstWorkload.WorkloadId);
                    
                    LogEvent("Success", "Start command completed for " + firstWorkload.WorkloadId);
                    
                    LogEvent("Debug", "Refreshing workload state...");
                    // Reloading replaces every row with fresh registry state. If the start call
                    // throws, this step is skipped and the table keeps its old values.
                    LoadWorkloads();
                }
                catch (Exception ex)
                {
                    LogEvent("Error", "Failed to start " + firstWorkload.WorkloadId + ": " + ex.Message);
                    LogEvent("Error", "Exception type: " + ex.GetType().Name);
                    Logger.LogError(ex, "Failed to start workload {WorkloadId}", firstWorkload.WorkloadId);
                }
            }
            else
            {
                LogEvent("Warning", "No workloads available to start");
            }
        }

        /// <summary>
        /// The target is chosen from cached statuses. If no row is Running, the method returns
        /// without logging anything.
        /// </summary>
        private async Task StopFirstRunningWorkload()
        {
            var runningWorkload = _workloads.FirstOrDefault(w => w.Status == WorkloadStatus.Running);
            if (runningWorkload != null)
            {
                LogEvent("Action", "Stopping workload: " + runningWorkload.WorkloadId);
                
                try
                {
                    // The list is not reloaded afterwards. The row changes only when a
                    // notification handler or a later load updates it.
                    await SupervisorService.StopWorkloadAsync(runningWorkload.WorkloadId, false);
                    LogEvent("Success", "Stop command sent for " + runningWorkload.WorkloadId);
                }
                catch (Exception ex)
                {
                    LogEvent("Error", "Failed to stop " + runningWorkload.WorkloadId + ": " + ex.Message);
                    Logger.LogError(ex, "Failed to stop workload {WorkloadId}", runningWorkload.WorkloadId);
                }
            }
        }

        private async Task TestApiCall()
        {
            LogEvent("API", "Testing API call...");
            
            try
            {
                // The request uses a relative URI, so it works only if the default client has a
                // BaseAddress configured. Otherwise HttpClient throws, and the catch below logs
                // the message.
                using var httpClient = HttpClientFactory.CreateClient();
                var response = await httpClient.GetAsync("/api/workloads");
                
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // Only the body length is logged, not its content.
                    LogEvent("API Success", $"API response: {content.Length} characters");
                }
                else
                {
                    LogEvent("API Error", $"API failed: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                LogEvent("API Error", "API exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Starting is sent as a fixed test value, whatever the workload's actual state.
        /// </summary>
        private void TestEventSystem()
        {
            LogEvent("Test", "Testing event system manually...");
            
            try
            {
                // Trigger a manual status change to test events
                if (_workloads.Any())
                {
                    var firstWorkload = _workloads.First();
                    LogEvent("Test", "Manually triggering status change for " + firstWorkload.WorkloadId);
                    
                    NotificationService.NotifyWorkloadStatusChanged(firstWorkload.WorkloadId, WorkloadStatus.Starting);
                    
                    LogEvent("Test", "Manual event triggered - check if UI updated");
                }
                else
                {
                    LogEvent("Test", "No workloads to test with");
                }
            }
            catch (Exception ex)
            {
                LogEvent("Error", "Event test failed: " + ex.Message);
            }
        }

        /// <summary>
        /// LogEvent does not request a render itself. Entries appear when the caller's event
        /// callback finishes or the caller calls StateHasChanged. Exactly one entry is added per
        /// call, so removing the single oldest entry keeps the count at 50. For example, a 51st
        /// insert drops the entry at index 50.
        /// </summary>
        private void LogEvent(string type, string message)
        {
            _events.Insert(0, new EventViewModel
            {
                Timestamp = DateTime.Now,
                Type = type,
                Message = message
            });
            
            // Keep only last 50 events
            if (_events.Count > 50)
            {
                _events.RemoveAt(_events.Count - 1);
            }
        }

        /// <summary>
        /// Starting and Updating share bg-info. Any status not listed falls back to the same class
        /// as Stopped.
        /// </summary>
        private string GetStatusBadgeClass(WorkloadStatus status)
        {
            return status switch
            {
                WorkloadStatus.Running => "bg-success",
                WorkloadStatus.Stopped => "bg-secondary",
                WorkloadStatus.Starting => "bg-info",
                WorkloadStatus.Stopping => "bg-warning",
                WorkloadStatus.Failed => "bg-danger",
                WorkloadStatus.Updating => "bg-info",
                _ => "bg-secondary"
            };
        }
        
        /// <summary>
        /// The exception escapes the click handler unhandled. In Blazor Server that terminates the
        /// circuit, so the page stops responding until it is reloaded. The log entry written first
        /// is never rendered.
        /// </summary>
        private void TestRaygun()
        {
            LogEvent("Raygun", "Throwing unhandled exception to test Raygun...");
            throw new InvalidOperationException("Raygun connectivity test - thrown from WorkloadTest page at " + DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Blazor calls this when the component is removed, because it implements IDisposable. Each
        /// removal names the same method group that was added, so the delegates match and are
        /// detached.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from events to prevent memory leaks
            NotificationService.WorkloadStatusChanged -= OnWorkloadStatusChanged;
            NotificationService.HealthCheckStatusChanged -= OnHealthCheckStatusChanged;
            NotificationService.WorkloadRestarted -= OnWorkloadRestarted;
            NotificationService.WorkloadStateUpdated -= OnWorkloadStateUpdated;
        }

        /// <summary>
        /// LastUpdated records the local time of the page's own update, not a time reported by the
        /// service.
        /// </summary>
        private class WorkloadStateViewModel
        {
            public string WorkloadId { get; set; } = "";
            public WorkloadStatus Status { get; set; }
            public int? ProcessId { get; set; }
            public DateTime? StartTime { get; set; }
            public DateTime LastUpdated { get; set; }
        }

        private class EventViewModel
        {
            public DateTime Timestamp { get; set; }
            public string Type { get; set; } = "";
            public string Message { get; set; } = "";
        }

        /// <summary>
        /// Overriding Mode with RenderMode.InteractiveServer is what the class-level attribute
        /// applies to the page.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
