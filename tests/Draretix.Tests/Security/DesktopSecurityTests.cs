using Draretix.Desktop.Services;
using Draretix.Desktop.Services.Security;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Draretix.Tests.Security;

/// <summary>
/// The desktop's security services over a session whose working directory is an archive.
/// </summary>
public sealed class DesktopSecurityTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "draretix-secsession-" + Guid.NewGuid().ToString("N"));

    static DesktopSecurityTests()
    {
        // The data root is read once per process; tests run under a temporary one.
        if (Environment.GetEnvironmentVariable("DRARETIX_DESKTOP_DATA") == null)
            Environment.SetEnvironmentVariable("DRARETIX_DESKTOP_DATA",
                Path.Combine(Path.GetTempPath(), "draretix-tests-" + Guid.NewGuid().ToString("N")));
    }

    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, true);
    }

    private ServiceProvider Start()
    {
        var services = new ServiceCollection()
            .AddLogging()
            .AddDraretixSession(_directory)
            .AddDraretixSecurity()
            .BuildServiceProvider();

        services.InitDraretixSecurity();
        return services;
    }

    [Fact]
    public async Task SessionReportIsExportedAndAnArchiveMuteSurvivesAReload()
    {
        SecurityAnalysisTests.WriteArchive(_directory);

        using (var services = Start())
        {
            var (report, _, content) = await services.GetRequiredService<SecurityReportBuilder>()
                .ExportAsync(new SecurityReportRequest { Format = "sarif", Deep = true, FailOn = "high" });

            // The body finding needs the archived (gzip) body, read through the session's archive.
            Assert.Contains(report.Findings, f => f.CheckId == "FXZ-SECRET-004");
            Assert.Contains("FXZ-TLS-001", content);
            Assert.Equal("failed", report.Summary.Gate);

            await services.GetRequiredService<SecurityArchiveMutes>().MuteAsync("shop.test", "FXZ-TLS-001", null);
        }

        using (var services = Start())
        {
            // The mute is stored in the archive, so a new session on it reads it back.
            await services.GetRequiredService<SecurityArchiveMutes>().LoadAsync();

            var report = await services.GetRequiredService<SecurityReportBuilder>().BuildAsync();

            Assert.Contains(report.MutedFindings, f => f.CheckId == "FXZ-TLS-001" && f.MuteLevel != null);
            Assert.DoesNotContain(report.Findings, f => f.CheckId == "FXZ-TLS-001");
        }
    }
}
