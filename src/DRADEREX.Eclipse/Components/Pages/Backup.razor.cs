/*
 * Code-behind for the /backup page. It lets a user view backup status, change the schedule, local
 * path, retention and cloud storage settings, start a backup cycle by hand, and test a customer
 * Azure connection. Each settings handler edits the shared _config and saves it through
 * PersistAsync, which reports the outcome in a snackbar. Refresh reloads the status, the
 * configuration and the cached managed credentials from the injected services. A 20-second timer
 * re-renders the page so the next-run countdown stays current, and Dispose stops that timer.
 */
using DRADEREX.Eclipse.Services.Backup;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace DRADEREX.Eclipse.Components.Pages
{
    [Route("/backup")]
    public partial class Backup : IDisposable
    {
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private ILogger<Backup>? Logger { get; set; }
        [Inject] private IDraderexBackupCredentialCache DraderexBackupCredentialCache { get; set; } = null!;
        [Inject] private ICloudUploadManager CloudUploadManager { get; set; } = null!;
        [Inject] private BackupSchedulerService Scheduler { get; set; } = null!;
        [Inject] private IBackupService BackupService { get; set; } = null!;

        /// <summary>
        /// Inner SVG markup for icons used by the page's markup; HealthIcon chooses among the last
        /// four.
        /// </summary>
        private const string PreviewIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19.8,18.4L14,10.67V6.5l1.35-1.69C15.61,4.48,15.38,4,14.96,4H9.04C8.62,4,8.39,4.48,8.65,4.81L10,6.5v4.17L4.2,18.4 C3.71,19.06,4.18,20,5,20h14C19.82,20,20.29,19.06,19.8,18.4z\"/></g>";
        private const string RunIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
        private const string RavenDbIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
        private const string ClassicIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>";
        private const string CloudIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z\"/>";
        private const string HealthyIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
        private const string WarningIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";
        private const string ErrorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
        private const string UnknownIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11 18h2v-2h-2v2zm1-16C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zm0-14c-2.21 0-4 1.79-4 4h2c0-1.1.9-2 2-2s2 .9 2 2c0 2-3 1.75-3 5h2c0-2.25 3-2.5 3-5 0-2.21-1.79-4-4-4z\"/>";

        /// <summary>
        /// _running and _testing are set only while RunNow or TestAzureConnection is awaiting, so
        /// the markup can show progress during that time.
        /// </summary>
        private BackupStatus? _status;
        private BackupConfiguration _config = new();
        private bool _running;
        private System.Timers.Timer? _nextRunTicker;
        private bool _testing;
        private bool _draderexBackupAvailable;
        private DraderexBackupCredentials? _draderexCachedCreds;
        private string? _customerAccountName;
        /// <summary>
        /// Holds only a newly typed key in plaintext, never the stored one; HasStoredKey shows
        /// whether an encrypted key has already been saved.
        /// </summary>
        private string? _customerAccountKey;
        private string? _customerContainerName;

        /// <summary>
        /// Checks only that encrypted text is present; it does not check that the text can be
        /// decrypted.
        /// </summary>
        private bool HasStoredKey => !string.IsNullOrEmpty(_config.CloudUpload.CustomerAzureAccountKeyEncrypted);

        protected override async Task OnInitializedAsync()
        {
            // Runs before Refresh because Refresh reads Status and Configuration from the same
            // service.
            await BackupService.InitializeAsync();
            Refresh();

            // Keep the "next backup" countdown fresh without hammering re-renders.
            _nextRunTicker = new System.Timers.Timer(20_000);
            // Elapsed fires on a thread-pool thread, so StateHasChanged has to go through
            // InvokeAsync to run on the component's dispatcher.
            _nextRunTicker.Elapsed += async (_, _) => await InvokeAsync(StateHasChanged);
            _nextRunTicker.AutoReset = true;
            _nextRunTicker.Start();
        }

        public void Dispose()
        {
            // The timer is created in OnInitializedAsync, so the null-conditional covers a dispose
            // that happens before initialization finished.
            _nextRunTicker?.Stop();
            _nextRunTicker?.Dispose();
        }

        private void Refresh()
        {
            _status = BackupService.Status;
            _config = BackupService.Configuration;
            _customerAccountName = _config.CloudUpload.CustomerAzureAccountName;
            _customerContainerName = _config.CloudUpload.CustomerAzureContainerName;
            // The customer key is not loaded here; only its encrypted form stays in _config.
            _draderexCachedCreds = DraderexBackupCredentialCache.Load();
            // DRADEREX Managed is only selectable while cached credentials exist and are not
            // expired or near expiry. Cached credentials are still shown below the radios even
            // when the option is disabled.
            _draderexBackupAvailable = _draderexCachedCreds is not null && !_draderexCachedCreds.IsExpiredOrNearExpiry();
        }

        private async Task RunNow()
        {
            _running = true;
            try
            {
                // Refresh and the success message run only if the trigger completes without
                // throwing; on failure the previous status stays on screen.
                await Scheduler.TriggerNowAsync();
                Refresh();
                Snackbar.Add("Backup cycle complete", Severity.Success);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Manual backup trigger failed");
                Snackbar.Add($"Backup failed: {ex.Message}", Severity.Error);
            }
            finally
            {
                _running = false;
            }
        }

        private Task OnEnabledChanged(bool value)
        {
            _config.Enabled = value;
            // PersistAsync catches its own exceptions, so the returned task completes normally
            // even when the save fails.
            return PersistAsync();
        }

        private Task OnScheduleChanged(BackupSchedulePreset value)
        {
            _config.Schedule = value;

            // The incremental interval must stay strictly shorter than the full.
            if (_config.RavenDb.IncrementalSchedule is { } inc &&
                !inc.IsMoreFrequentThan(value))
            {
                _config.RavenDb.IncrementalSchedule = null;
                Snackbar.Add("Incremental schedule cleared — it must be more frequent than the full backup",
                    Severity.Info);
            }
            return PersistAsync();
        }

        private Task OnIncrementalScheduleChanged(BackupSchedulePreset? value)
        {
            // Null matches nothing here, so choosing "none" always passes and clears the
            // incremental schedule.
            if (value is { } v && !v.IsMoreFrequentThan(_config.Schedule))
            {
                Snackbar.Add("Incremental must be more frequent than the full backup", Severity.Warning);
                return Task.CompletedTask; // leave the config untouched
            }
            _config.RavenDb.IncrementalSchedule = value;
            return PersistAsync();
        }

        /// <summary>Presets strictly shorter than the full — the only valid choices.</summary>
        private IEnumerable<BackupSchedulePreset> IncrementalOptions() =>
            Enum.GetValues<BackupSchedulePreset>()
                .Where(p => p.IsMoreFrequentThan(_config.Schedule));

        /// <summary>
        /// Any preset not listed falls back to its enum name.
        /// </summary>
        private static string FormatPreset(BackupSchedulePreset preset) => preset switch
        {
            BackupSchedulePreset.Hourly => "Hourly",
            BackupSchedulePreset.EverySixHours => "Every 6 hours",
            BackupSchedulePreset.EveryTwelveHours => "Every 12 hours",
            BackupSchedulePreset.DailyMidnight => "Daily at midnight",
            BackupSchedulePreset.WeeklySunday => "Weekly on Sunday",
            _ => preset.ToString()
        };

        private Task OnLocalPathChanged(string value)
        {
            _config.LocalBackupPath = value;
            return PersistAsync();
        }

        private Task OnRetentionChanged(int value)
        {
            _config.RetentionDays = value;
            return PersistAsync();
        }

        private Task OnStorageModeChanged(AzureStorageMode value)
        {
            _config.CloudUpload.StorageMode = value;
            // Cloud upload is enabled for every mode except None, so the enabled flag cannot
            // disagree with the mode.
            _config.CloudUpload.Enabled = value != AzureStorageMode.None;
            return PersistAsync();
        }

        private async Task PersistAsync()
        {
            try
            {
                await BackupService.UpdateConfigurationAsync(_config);
                Snackbar.Add("Backup configuration saved", Severity.Success);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Failed to save backup configuration");
                Snackbar.Add($"Save failed: {ex.Message}", Severity.Error);
            }
        }

        private async Task SaveCustomerCreds()
        {
            // Name and container are copied even when blank.
            _config.CloudUpload.CustomerAzureAccountName = _customerAccountName;
            _config.CloudUpload.CustomerAzureContainerName = _customerContainerName;
            // A blank key field keeps the key already stored, so the user does not have to type
            // the key again to change the name or container.
            if (!string.IsNullOrWhiteSpace(_customerAccountKey))
            {
                _config.CloudUpload.CustomerAzureAccountKeyEncrypted =
                    DpapiSecret.Encrypt(_customerAccountKey);
                _customerAccountKey = null; // clear after saving
            }
            // Enables cloud upload no matter which storage mode is selected.
            _config.CloudUpload.Enabled = true;
            await PersistAsync();
        }

        private async Task TestAzureConnection()
        {
            if (string.IsNullOrWhiteSpace(_customerAccountName) ||
                string.IsNullOrWhiteSpace(_customerContainerName))
            {
                Snackbar.Add("Account name and container are required", Severity.Warning);
                return;
            }

            // A freshly typed key takes priority; the stored encrypted key is used only when the
            // field is blank.
            var key = _customerAccountKey;
            if (string.IsNullOrWhiteSpace(key))
                key = DpapiSecret.TryDecrypt(_config.CloudUpload.CustomerAzureAccountKeyEncrypted);

            // Covers the case where there is no stored key and the case where decrypting it gives
            // nothing.
            if (string.IsNullOrWhiteSpace(key))
            {
                Snackbar.Add("No account key available", Severity.Warning);
                return;
            }

            _testing = true;
            try
            {
                // Errors come back as a result tuple, not as an exception, so only the finally
                // block is needed to reset _testing.
                var (ok, error) = await CloudUploadManager.TestAzureConnectionAsync(
                    _customerAccountName, key, _customerContainerName);

                if (ok)
                    Snackbar.Add("Connection successful", Severity.Success);
                else
                    Snackbar.Add($"Connection failed: {error}", Severity.Error);
            }
            finally
            {
                _testing = false;
            }
        }

        /// <summary>
        /// Uses the current culture's short date and time ("g") in local time; null gives "never".
        /// </summary>
        private static string FormatDate(DateTime? dt) =>
            dt?.ToLocalTime().ToString("g") ?? "never";

        /// <summary>"2026-05-09 03:00 (in 4 h 12 min)" — when the supervisor's
        /// current schedule will next create a full backup.</summary>
        private string FormatNextRun()
        {
            // The next full run is worked out in UTC from the schedule and then converted, so the
            // difference is taken against local DateTime.Now.
            var local = _config.Schedule.NextRunUtc(DateTime.UtcNow).ToLocalTime();
            var remaining = local - DateTime.Now;

            string until;
            // An overdue run has a negative remaining time and also lands here, so it shows "in
            // under a minute".
            if (remaining.TotalMinutes < 1) until = "in under a minute";
            else if (remaining.TotalHours < 1) until = $"in {(int)remaining.TotalMinutes} min";
            else if (remaining.TotalDays < 1) until = $"in {(int)remaining.TotalHours} h {remaining.Minutes} min";
            else until = $"in {(int)remaining.TotalDays} d {remaining.Hours} h";

            return $"{local:g} ({until})";
        }

        private static string FormatSize(long? bytes)
        {
            // Null and zero both show a dash, so an empty backup looks the same as an unknown
            // size.
            if (bytes is null or 0) return "—";
            double len = bytes.Value;
            string[] sizes = ["B", "KB", "MB", "GB", "TB"];
            int order = 0;
            // Divides by 1024 until the value is under 1024 or the unit reaches TB. For example,
            // 1536 becomes 1.5 KB, and 5 × 1024⁵ stays at TB and shows as "5120.0 TB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:F1} {sizes[order]}";
        }

        /// <summary>
        /// A null health value and any value not listed both map to UnknownIcon.
        /// </summary>
        private static string HealthIcon(BackupHealth? h) => h switch
        {
            BackupHealth.Healthy => HealthyIcon,
            BackupHealth.Warning => WarningIcon,
            BackupHealth.Error => ErrorIcon,
            _ => UnknownIcon
        };

        /// <summary>
        /// Uses the same mapping as HealthIcon, so an icon and its color always agree; an unknown
        /// or null health value gets Color.Default.
        /// </summary>
        private static Color HealthColor(BackupHealth? h) => h switch
        {
            BackupHealth.Healthy => Color.Success,
            BackupHealth.Warning => Color.Warning,
            BackupHealth.Error => Color.Error,
            _ => Color.Default
        };
    }
}
