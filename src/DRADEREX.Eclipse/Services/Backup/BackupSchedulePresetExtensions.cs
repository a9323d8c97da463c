namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// The schedules a backup can run on, most frequent first.
/// </summary>
public enum BackupSchedulePreset
{
    Hourly,
    EverySixHours,
    EveryTwelveHours,
    DailyMidnight,
    WeeklySunday
}

/// <summary>
/// Common backup cadence presets, so the cron/interval math lives in one place.
/// </summary>
public static class BackupSchedulePresetExtensions
{
    /// <summary>
    /// Returns the next occurrence after <paramref name="fromUtc"/> (evaluated in local time),
    /// snapping to the preset's natural boundaries (top of the hour, midnight,
    /// Sunday midnight).
    /// </summary>
    public static DateTime NextRunUtc(this BackupSchedulePreset preset, DateTime fromUtc)
    {
        // Boundaries are computed in server local time, so the returned UTC instant moves with the
        // machine's time zone and its daylight-saving rules.
        var localFrom = fromUtc.ToLocalTime();
        DateTime local = preset switch
        {
            BackupSchedulePreset.Hourly => NextBoundaryHours(localFrom, 1),
            BackupSchedulePreset.EverySixHours => NextBoundaryHours(localFrom, 6),
            BackupSchedulePreset.EveryTwelveHours => NextBoundaryHours(localFrom, 12),
            BackupSchedulePreset.DailyMidnight => NextDailyMidnight(localFrom),
            BackupSchedulePreset.WeeklySunday => NextWeeklySunday(localFrom),
            _ => NextDailyMidnight(localFrom),
        };
        // A local wall time that doesn't exist or occurs twice at a daylight-saving change is
        // resolved here by the runtime's conversion rules.
        return local.ToUniversalTime();
    }

    /// <summary>
    /// 5-field local cron (minute hour day month dow).
    /// </summary>
    public static string ToFullCronExpression(this BackupSchedulePreset preset) => preset switch
    {
        BackupSchedulePreset.Hourly => "0 * * * *",
        BackupSchedulePreset.EverySixHours => "0 */6 * * *",
        BackupSchedulePreset.EveryTwelveHours => "0 */12 * * *",
        BackupSchedulePreset.DailyMidnight => "0 0 * * *",
        BackupSchedulePreset.WeeklySunday => "0 0 * * 0",
        _ => "0 0 * * *",
    };

    /// <summary>
    /// Average time between two consecutive backups for this preset.
    /// </summary>
    public static TimeSpan ApproximateInterval(this BackupSchedulePreset preset) => preset switch
    {
        BackupSchedulePreset.Hourly => TimeSpan.FromHours(1),
        BackupSchedulePreset.EverySixHours => TimeSpan.FromHours(6),
        BackupSchedulePreset.EveryTwelveHours => TimeSpan.FromHours(12),
        BackupSchedulePreset.DailyMidnight => TimeSpan.FromDays(1),
        BackupSchedulePreset.WeeklySunday => TimeSpan.FromDays(7),
        _ => TimeSpan.FromDays(1),
    };

    /// <summary>
    /// True when <paramref name="incremental"/> runs more often than <paramref name="full"/>.
    /// </summary>
    public static bool IsMoreFrequentThan(this BackupSchedulePreset incremental, BackupSchedulePreset full)
        => incremental.ApproximateInterval() < full.ApproximateInterval();

    /// <summary>
    /// First multiple of <paramref name="hourStep"/> hours after local midnight
    /// that lies strictly after <paramref name="fromLocal"/>.
    /// </summary>
    private static DateTime NextBoundaryHours(DateTime fromLocal, int hourStep)
    {
        var candidate = new DateTime(fromLocal.Year, fromLocal.Month, fromLocal.Day, 0, 0, 0, DateTimeKind.Local);
        // The test is strict, so a time exactly on a boundary moves to the next one. Example:
        // 06:00 with step 6 gives 12:00, and 05:59 gives 06:00.
        while (candidate <= fromLocal)
        {
            // Adding hours to a Local DateTime ignores offset changes, so on a daylight-saving day
            // the boundaries stay at wall-clock multiples of the step. If the day has no multiple
            // left after fromLocal, the loop runs past midnight and lands on the next day's 00:00.
            candidate = candidate.AddHours(hourStep);
        }
        return candidate;
    }

    /// <summary>
    /// Next local midnight strictly after <paramref name="fromLocal"/>.
    /// </summary>
    private static DateTime NextDailyMidnight(DateTime fromLocal)
    {
        var candidate = new DateTime(fromLocal.Year, fromLocal.Month, fromLocal.Day, 0, 0, 0, DateTimeKind.Local);
        // Midnight itself is not "after" midnight, so a call at exactly 00:00 returns the
        // following midnight.
        if (candidate <= fromLocal)
        {
            candidate = candidate.AddDays(1);
        }
        return candidate;
    }

    /// <summary>
    /// Next Sunday local midnight strictly after <paramref name="fromLocal"/>.
    /// </summary>
    private static DateTime NextWeeklySunday(DateTime fromLocal)
    {
        var candidate = new DateTime(fromLocal.Year, fromLocal.Month, fromLocal.Day, 0, 0, 0, DateTimeKind.Local);
        // Starts at today's midnight, so if today is Sunday but it is already past 00:00, the next
        // Sunday (7 days on) is chosen; the loop runs at most 7 times.
        while (candidate.DayOfWeek != DayOfWeek.Sunday || candidate <= fromLocal)
        {
            candidate = candidate.AddDays(1);
        }
        return candidate;
    }
}
