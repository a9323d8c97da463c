/*
 * Starts the supervisor and fetches its root page, then checks the page layout and that the log
 * file under the common application data folder was written during the test.
 */
namespace DRADEREX.Eclipse.Tests;

public class StartupTests
{
    [Fact]
    public async Task Starts_renders_the_layout_and_writes_its_log_file()
    {
        // Set a second back so that a write in the same second as the start still counts.
        var started = DateTime.UtcNow.AddSeconds(-1);
        using var factory = new SupervisorFactory();
        var html = await factory.CreateClient().GetStringAsync("/");

        Assert.Contains("mud-appbar", html);
        Assert.Contains("DRADEREX Eclipse Supervisor", html);
        var logFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DRADEREX Controls", "DRADEREX.Eclipse", "Supervisor", "Logs", "supervisor.log");
        Assert.True(File.GetLastWriteTimeUtc(logFile) >= started);
    }
}
