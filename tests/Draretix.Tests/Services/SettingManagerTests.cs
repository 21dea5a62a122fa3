/*
 * Checks that a changed setting survives a full round trip. One service provider flips two flags
 * on the current holder and calls Update. The observable registered in DI must then give a new
 * subscriber the changed values, including the view model's copy. A second provider built on the
 * same working directory must read the values back.
 */
using System.Reactive.Linq;
using Draretix.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Draretix.Tests.Services;

public class SettingManagerTests
{
    /// <summary>
    /// Runs before any test in the class builds services. An existing DRARETIX_DESKTOP_DATA is kept
    /// as it is; otherwise a fresh, unique folder under the temp path is used.
    /// </summary>
    static SettingManagerTests()
    {
        // The data root is read once per process; tests run under a temporary one.
        if (Environment.GetEnvironmentVariable("DRARETIX_DESKTOP_DATA") == null)
            Environment.SetEnvironmentVariable("DRARETIX_DESKTOP_DATA",
                Path.Combine(Path.GetTempPath(), "draretix-tests-" + Guid.NewGuid().ToString("N")));
    }

    private static ServiceProvider CreateServices(string workingDirectory) =>
        new ServiceCollection().AddDraretixSession(workingDirectory).BuildServiceProvider();

    [Fact]
    public async Task A_changed_setting_is_saved_published_and_reloaded()
    {
        // A new folder for each run, so the values loaded below come from no earlier run.
        var workingDirectory = Path.Combine(Path.GetTempPath(), "draretix-session-" + Guid.NewGuid().ToString("N"));

        bool captureRawPacket, mcpEnabled;

        using (var services = CreateServices(workingDirectory))
        {
            var manager = services.GetRequiredService<DraretixSettingManager>();
            var holder = manager.Current;

            // Negating whatever was loaded makes the saved values differ from the starting ones,
            // whatever the defaults happen to be.
            captureRawPacket = !holder.StartupSetting.CaptureRawPacket;
            mcpEnabled = !holder.Mcp.Enabled;
            holder.StartupSetting.CaptureRawPacket = captureRawPacket;
            holder.Mcp.Enabled = mcpEnabled;
            manager.Update(holder);

            // What the DI observable replays to a new subscriber is the updated value.
            var published = await services.GetRequiredService<IObservable<Draretix.Desktop.Services.Models.DraretixSettingsHolder>>().FirstAsync();
            Assert.Equal(captureRawPacket, published.StartupSetting.CaptureRawPacket);
            Assert.Equal(captureRawPacket, published.ViewModel.CaptureRawPacket);
        }

        // The first provider is disposed before this one is built, so these values can only come
        // from what the first session saved under the working directory.
        using (var services = CreateServices(workingDirectory))
        {
            var reloaded = services.GetRequiredService<DraretixSettingManager>().Current;

            Assert.Equal(captureRawPacket, reloaded.StartupSetting.CaptureRawPacket);
            Assert.Equal(mcpEnabled, reloaded.Mcp.Enabled);
            // Reloading must also keep the bound points, not just the two flags that were changed.
            Assert.NotEmpty(reloaded.StartupSetting.BoundPoints);
        }
    }
}
