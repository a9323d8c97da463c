namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// What the setup wizard found and so which path it takes: a fresh install, an Eclipse Classic
/// install to keep (monitored, Pro optional), or existing Pro services to migrate.
/// </summary>
public enum InstallationType
{
    Clean,
    ClassicOnly,
    Migration
}
