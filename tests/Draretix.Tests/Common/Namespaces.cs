using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace Draretix.Tests.Common;

/// <summary>Shared helpers of the tests that make network namespaces (root) and run processes and servers in them.</summary>
internal static class Namespaces
{
    private const int CloneFs = 0x200, CloneNewNs = 0x20000, CloneNewNet = 0x40000000;

    [DllImport("libc", SetLastError = true)] private static extern int setns(int fd, int nstype);
    [DllImport("libc", SetLastError = true)] private static extern int unshare(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern uint geteuid();

    /// <summary>Root on Linux with a tun device: the namespace tests can run.</summary>
    public static bool CanRun => OperatingSystem.IsLinux() && geteuid() == 0 && File.Exists("/dev/net/tun");

    /// <summary>Runs <paramref name="action"/> on a fresh thread that entered the given network (and mount) namespace
    /// (paths like /run/netns/&lt;name&gt; or /proc/&lt;pid&gt;/ns/mnt); processes forked and sockets made there belong to them.</summary>
    public static T InNamespace<T>(Func<T> action, string netns, string? mountns = null)
    {
        T result = default!;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                Enter(netns, CloneNewNet);
                // A thread may only change its mount namespace once it no longer shares its fs data.
                if (mountns != null)
                {
                    if (unshare(CloneFs) < 0)
                        throw new InvalidOperationException("unshare failed: " + Marshal.GetLastPInvokeError());
                    Enter(mountns, CloneNewNs);
                }
                result = action();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
        if (failure != null)
            ExceptionDispatchInfo.Throw(failure);
        return result;
    }

    private static void Enter(string path, int type)
    {
        var fd = open(path, 0x80000);
        if (fd < 0 || setns(fd, type) < 0)
            throw new InvalidOperationException($"setns {path} failed: {Marshal.GetLastPInvokeError()}");
        close(fd);
    }

    public static async Task DeleteNamespacesAsync(string tun, string web)
    {
        await RunAsync("ip", $"netns del {tun}");
        await RunAsync("ip", $"netns del {web}");
        try { Directory.Delete($"/etc/netns/{tun}", true); } catch { }
    }

    /// <summary>Answers every request on <paramref name="server"/> with 200 and <paramref name="body"/> (ASCII).</summary>
    public static async Task ServeHttpAsync(TcpListener server, string body, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            using var client = await server.AcceptTcpClientAsync(token);
            var stream = client.GetStream();
            var buffer = new byte[4096];
            var read = 0;
            while (read < buffer.Length && !Encoding.ASCII.GetString(buffer, 0, read).Contains("\r\n\r\n"))
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read), token);
                if (n == 0) break;
                read += n;
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"), token);
        }
    }

    /// <summary>The namespace's routes, rules and links, to compare before and after.</summary>
    public static async Task<string> SnapshotAsync(string ns)
    {
        var text = new StringBuilder();
        foreach (var command in new[] { "route show table all", "-6 route show table all", "rule show", "-6 rule show", "link show" })
            text.AppendLine((await RunAsync("ip", $"-n {ns} {command}")).Out);
        return text.ToString();
    }

    public static async Task<(int Exit, string Out, string Err)> RunAsync(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        }
        catch (TimeoutException)
        {
            process.Kill(true);
            throw;
        }
        return (process.ExitCode, (await output).Trim(), (await error).Trim());
    }

    /// <summary>A free loopback TCP port.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
