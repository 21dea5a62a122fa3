/*
 * Checks that PrivilegedProcessLauncher starts a child elevated on Linux, and that the child it
 * returns reports the exit code the child itself chose.
 */
using Draretix.Interop.Privilege;
using Xunit;

namespace Draretix.Tests.Privilege;

public class PrivilegedProcessLauncherTests
{
    [Fact]
    public async Task RunElevatedAsync_as_root_starts_the_child_and_reads_its_exit_code()
    {
        Assert.True(OperatingSystem.IsLinux());

        // The shell exits with 7, so a matching ExitCode shows the code passes through the
        // launcher.
        var child = await PrivilegedProcessLauncher.RunElevatedAsync(
            "/bin/sh", new[] { "-c", "exit 7" }, false, "test",
            linuxAlreadyPrivilegedCheck: () =>
                PrivilegedProcessLauncher.LinuxBinaryAlreadyPrivilegedAsync("/bin/sh", "cap_net_admin"));

        Assert.NotNull(child);

        await using (child)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await child!.WaitForExitAsync(cts.Token);

            Assert.True(child.HasExited);
            Assert.Equal(7, child.ExitCode);
        }
    }
}
