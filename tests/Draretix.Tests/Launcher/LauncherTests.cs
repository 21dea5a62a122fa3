/*
 * Runs the real launcher against applications installed on the machine. LauncherEnvironment, a
 * class fixture shared by these tests, creates a network namespace with loopback up and its own
 * resolv.conf, starts a virtual X server in it, and sets display and data-home variables for this
 * process. Wrap returns a script that runs an application inside that namespace. Each test looks
 * up an application through HookableApplicationManager, starts it through its provider with proxy
 * and CA options, then scans /proc for the started process to check its command line or
 * environment and the files written for it.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Draretix.Desktop.Launcher;
using Draretix.Desktop.Launcher.Providers.Implementation;
using Xunit;

namespace Draretix.Tests.Launcher;

/// <summary>
/// Needs root, firefox-esr, terminator, libnss3-tools and xvfb. The started applications run in a
/// network namespace of their own (through a wrapper given as the application's path), under Xvfb
/// or headless, and everything in that namespace is killed afterwards.
/// </summary>
public sealed class LauncherEnvironment : IDisposable
{
    /// <summary>
    /// Holds the values the variables had before they were changed. A null entry means the variable
    /// was unset, and restoring null removes it.
    /// </summary>
    private readonly Dictionary<string, string?> _savedVariables = new();

    /// <summary>
    /// The name includes the test process id, so runs in separate processes on one host get
    /// distinct namespaces.
    /// </summary>
    public string Namespace { get; } = $"drxl{Environment.ProcessId}";

    public string TempDirectory { get; } = Directory.CreateTempSubdirectory("drx-launcher-").FullName;

    /// <summary>
    /// Picks the first display from 90 to 139 that has neither a socket nor a lock file. First
    /// throws if all 50 are taken.
    /// </summary>
    private readonly int _display = Enumerable.Range(90, 50).First(n => !File.Exists($"/tmp/.X11-unix/X{n}") && !File.Exists($"/tmp/.X{n}-lock"));

    public LauncherEnvironment()
    {
        Directory.CreateDirectory($"/etc/netns/{Namespace}");
        // ip netns exec bind-mounts this file over /etc/resolv.conf for processes in the
        // namespace, so they resolve names through 127.0.0.1.
        File.WriteAllText($"/etc/netns/{Namespace}/resolv.conf", "nameserver 127.0.0.1\n");
        Run("ip", $"netns add {Namespace}");
        Run("ip", $"netns exec {Namespace} ip link set lo up");

        // The X server is started without waiting on it. The loop below gives it up to 10 seconds
        // (100 × 100 ms) to create its socket and carries on even if none appears.
        Process.Start(new ProcessStartInfo("ip", $"netns exec {Namespace} Xvfb :{_display} -nolisten tcp") {
            RedirectStandardError = true, RedirectStandardOutput = true
        });
        for (var i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{_display}"); i++)
            Thread.Sleep(100);

        SetVariable("DISPLAY", $":{_display}");
        SetVariable("MOZ_HEADLESS", "1");
        SetVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(TempDirectory, "data")).FullName);
    }

    private void SetVariable(string name, string value)
    {
        _savedVariables[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// A script that starts the application inside the namespace with the same arguments, and with a home of its own
    /// (Firefox registers its profiles there).
    /// </summary>
    public string Wrap(string path)
    {
        var wrapper = Path.Combine(TempDirectory, Path.GetFileName(path) + "-in-netns");
        var home = Directory.CreateDirectory(Path.Combine(TempDirectory, "home")).FullName;
        // exec replaces the shell with the namespaced process, and "$@" passes the launcher's
        // arguments unchanged. HOME applies only to that child.
        File.WriteAllText(wrapper, $"#!/bin/sh\nHOME={home} exec ip netns exec {Namespace} {path} \"$@\"\n");
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return wrapper;
    }

    /// <summary>
    /// Output is read to the end before waiting on the process. It is killed after 30 seconds, and
    /// its exit code is ignored.
    /// </summary>
    public static string Run(string exe, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(30_000))
            process.Kill(true);
        return output;
    }

    public void Dispose()
    {
        foreach (var pid in Run("ip", $"netns pids {Namespace}").Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
            // ArgumentException means the process is already gone, which is fine here.
            try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch (ArgumentException) { }
        }
        Thread.Sleep(500);
        Run("ip", $"netns del {Namespace}");
        Directory.Delete($"/etc/netns/{Namespace}", true);
        // The killed Xvfb leaves its lock and socket behind.
        File.Delete($"/tmp/.X{_display}-lock");
        // Both files are removed so that this display number can be picked again later.
        File.Delete($"/tmp/.X11-unix/X{_display}");

        foreach (var (name, value) in _savedVariables)
            Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(TempDirectory, true);
    }
}

/// <summary>
/// The fixture is created once for the class, while xUnit builds a new LauncherTests per test, so
/// each test gets its own manager and CA.
/// </summary>
public class LauncherTests : IClassFixture<LauncherEnvironment>
{
    private readonly LauncherEnvironment _environment;
    private readonly HookableApplicationManager _manager = new();
    private readonly string _certificatePem;

    public LauncherTests(LauncherEnvironment environment)
    {
        _environment = environment;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Launcher Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // A throwaway CA valid from yesterday to tomorrow. Only its PEM is kept.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        _certificatePem = certificate.ExportCertificatePem();
    }

    private async Task<HookableApplication> Find<TProvider>()
    {
        var applications = await _manager.ReadApplications();
        // Assert.Single fails when the provider found no application or more than one.
        return Assert.Single(applications, a => a.ProviderId == typeof(TProvider).Name);
    }

    /// <summary>
    /// Scans every numeric /proc entry, up to 200 passes at 100 ms, about 20 seconds, and returns
    /// the first pid that match accepts.
    /// </summary>
    private static async Task<int> WaitForProcess(Func<int, bool> match)
    {
        for (var i = 0; i < 200; i++) {
            foreach (var directory in Directory.GetDirectories("/proc")) {
                if (int.TryParse(Path.GetFileName(directory), out var pid) && match(pid))
                    return pid;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("The started application was not found");
    }

    private static string[] ProcFile(int pid, string name)
    {
        // /proc files separate items with NUL. A process that exits mid-read gives IOException,
        // and other users' files may be unreadable; both count as empty.
        try { return File.ReadAllText($"/proc/{pid}/{name}").Split('\0'); }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    [Fact]
    public async Task ReadApplications_lists_the_installed_browser_and_terminal_with_their_versions()
    {
        var applications = (await _manager.ReadApplications()).ToList();

        var firefox = Assert.Single(applications, a => a.ProviderId == nameof(FirefoxApplicationProvider));
        var terminator = Assert.Single(applications, a => a.ProviderId == nameof(TerminatorTerminalApplicationProvider));

        Assert.Equal("/usr/bin/firefox", firefox.Path);
        // The package version must begin with the version the provider reports; for example, a
        // reported 1.2.3 matches a package version of 1.2.3-1.
        Assert.StartsWith(firefox.Version, LauncherEnvironment.Run("dpkg-query", "-W -f=${Version} firefox-esr"));
        Assert.StartsWith(terminator.Version, LauncherEnvironment.Run("dpkg-query", "-W -f=${Version} terminator"));

        // The provider for the other browser must appear exactly when one of its two install paths
        // exists.
        Assert.Equal(File.Exists("/opt/google/chrome/chrome") || File.Exists("/opt/google/chrome/google-chrome"),
            applications.Any(a => a.ProviderId == nameof(GoogleChromeApplicationProvider)));
    }

    [Fact]
    public async Task Execute_starts_firefox_with_a_profile_holding_the_proxy_and_the_ca()
    {
        var firefox = await Find<FirefoxApplicationProvider>();
        var options = new HookableApplicationRunOptions(Encoding.UTF8.GetBytes(_certificatePem), IPAddress.Loopback, 18431) {
            StartUrl = "about:blank"
        };

        // The with expression swaps only Path, so the wrapper is run while the id and version stay
        // those of the real application.
        var result = await _manager.GetProvider(firefox.ProviderId)
                                   .Execute(firefox with { Path = _environment.Wrap(firefox.Path) }, options);

        Assert.True(result.Success, result.Message);

        // The profile is expected under the XDG_DATA_HOME the fixture set, in a folder per browser
        // and per version.
        var profile = Path.Combine(_environment.TempDirectory, "data", ".draretix", "browsers", "Firefox", firefox.Version);
        // Read once: the process may be gone by a second read.
        string[] commandLine = [];
        // The lambda keeps the array it matched on, so the assertion below checks the same command
        // line.
        await WaitForProcess(p => (commandLine = ProcFile(p, "cmdline")).Contains("-profile") && commandLine.Contains(profile));
        Assert.Contains("about:blank", commandLine);

        var preferences = await File.ReadAllTextAsync(Path.Combine(profile, "user.js"));
        Assert.Contains("\"network.proxy.ssl\", \"127.0.0.1\"", preferences);
        Assert.Contains("\"network.proxy.ssl_port\", 18431", preferences);

        // certutil prints the certificate named draretix_root as ASCII PEM. Carriage returns are
        // stripped before comparing.
        var installed = LauncherEnvironment.Run("certutil", $"-L -d sql:{profile} -n draretix_root -a");
        Assert.Equal(_certificatePem.Trim(), installed.Replace("\r", "").Trim());
    }

    [Fact]
    public async Task Execute_starts_the_terminal_with_proxy_and_certificate_variables_custom_ones_last()
    {
        var terminator = await Find<TerminatorTerminalApplicationProvider>();
        var marker = Guid.NewGuid().ToString();
        // IPv6 loopback must appear bracketed in the proxy URL. The custom http_proxy checks which
        // value wins over the launcher's own.
        var options = new HookableApplicationRunOptions(Encoding.UTF8.GetBytes(_certificatePem), IPAddress.IPv6Loopback, 18432) {
            CustomEnvironmentVariables = new() { ["DRARETIX_TEST_MARK"] = marker, ["http_proxy"] = "http://custom:1" }
        };

        var result = await _manager.GetProvider(terminator.ProviderId)
                                   .Execute(terminator with { Path = _environment.Wrap(terminator.Path) }, options);

        Assert.True(result.Success, result.Message);

        string[] environment = [];
        // Child shells inherit the marker too, so the command line must also end in the terminal's
        // name to pick the terminal process itself.
        await WaitForProcess(p => (environment = ProcFile(p, "environ")).Contains("DRARETIX_TEST_MARK=" + marker)
                                  && ProcFile(p, "cmdline").Any(a => a.EndsWith("terminator")));

        Assert.Contains("HTTPS_PROXY=http://[::1]:18432", environment);
        // The custom http_proxy survives, which shows custom variables are applied after the
        // launcher's own.
        Assert.Contains("http_proxy=http://custom:1", environment);
        // There must be exactly one SSL_CERT_FILE entry, and the file it names must hold the CA
        // PEM byte for byte.
        var certificateFile = Assert.Single(environment, v => v.StartsWith("SSL_CERT_FILE=")).Substring("SSL_CERT_FILE=".Length);
        Assert.Equal(_certificatePem, await File.ReadAllTextAsync(certificateFile));
    }
}
