/*
 * Checks BootstrapShellScriptBuilder without a running backend. One test builds the shell script
 * from a setting with a self-signed CA and one bound point, sources it in bash, and reads back the
 * proxy variable and the CA file. The other builds the one-line bootstrap from a ProxyState and
 * checks the address it downloads from.
 */
using System.Diagnostics;
using System.Net;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.UiSettings;
using Xunit;

namespace Draretix.Tests.Launcher;

public class BootstrapShellScriptTests
{
    /// <summary>
    /// The static constructor runs before any test in this class. It only sets the data folder when
    /// none is set, so a value from outside wins.
    /// </summary>
    static BootstrapShellScriptTests()
    {
        // The data root is read once per process; tests run under a temporary one.
        if (Environment.GetEnvironmentVariable("DRARETIX_DESKTOP_DATA") == null)
            Environment.SetEnvironmentVariable("DRARETIX_DESKTOP_DATA",
                Path.Combine(Path.GetTempPath(), "draretix-tests-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public async Task GetShellScript_exports_the_proxy_and_the_ca_file_to_a_bash_that_sources_it()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Bootstrap Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        var setting = new DraretixSetting {
            BoundPoints = new() { new ProxyBindPoint(new IPEndPoint(IPAddress.Any, 18433), true) }
        };
        setting.SetCaCertificate(new Certificate(certificate.Export(X509ContentType.Pkcs12)));

        var builder = new BootstrapShellScriptBuilder(
            new HookableApplicationOptionBuilder(Observable.Return(new DraretixSettingsHolder(setting)), new UiSettingHolder()));

        var script = await builder.GetShellScript();

        using var bash = Process.Start(new ProcessStartInfo("bash") {
            RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
        // The script and the two check commands go through standard input. Closing stdin lets bash
        // reach the end of input and exit.
        await bash.StandardInput.WriteAsync(script + "\necho \"$HTTPS_PROXY\"\ncat \"$SSL_CERT_FILE\"\n");
        bash.StandardInput.Close();
        var output = await bash.StandardOutput.ReadToEndAsync();
        await bash.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        // The options builder always points at loopback, with the port of the default bound point.
        Assert.Equal("http://127.0.0.1:18433\n" + certificate.ExportCertificatePem(), output.TrimEnd('\n'));
    }

    [Fact]
    public void GetBootstrapScript_points_at_the_address_the_proxy_is_bound_to()
    {
        var bound = new ProxyState(new DraretixSetting(), [new IPEndPoint(IPAddress.Parse("192.0.2.7"), 18433)]);

        // The options builder is passed as null!, so this call must not need it.
        var script = new BootstrapShellScriptBuilder(null!).GetBootstrapScript(bound);

        Assert.Contains("curl -sL http://192.0.2.7:18433/bash-script", script);
    }
}
