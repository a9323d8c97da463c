using DRADEREX.Eclipse.Models.Licensing;

namespace DRADEREX.Eclipse.Services.Setup;

public interface IClassicInstallerService
{
    /// <summary>
    /// Applies the first update for the licensed workloads and reports progress as it goes.
    /// </summary>
    Task ApplyInitialUpdateAsync(LicenseInfo licenseInfo, IProgress<ClassicInstallProgress> progress, CancellationToken ct = default);
}
