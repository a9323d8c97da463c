using DRADEREX.Eclipse.Models.Licensing;

namespace DRADEREX.Eclipse.Services.Setup;

public interface IClassicInstallerService
{
    /// <summary>
    /// Installs Eclipse Classic for the licence and reports progress as it goes.
    /// </summary>
    Task ApplyInitialUpdateAsync(LicenseInfo licenseInfo, IProgress<ClassicInstallProgress> progress, CancellationToken ct = default);
}
