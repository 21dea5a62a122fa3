using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using Draretix.Readers;
using Draretix.SecurityAnalysis;
using Draretix.SecurityAnalysis.Reporting;
using Draretix.Writers;
using Xunit;

namespace Draretix.Tests.Security;

/// <summary>
/// An archive written with DirectoryArchiveWriter, read back and analysed as the desktop's report
/// builder does it (every exchange, its connection and its archived bodies).
/// </summary>
public sealed class SecurityAnalysisTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "draretix-sec-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, true);
    }

    internal static string UnsignedJwt()
    {
        static string Segment(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
        return Segment("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Segment("{\"sub\":\"42\",\"exp\":4102444800}") + ".";
    }

    /// <summary>
    /// Exchange 1: an HTML page over an obsolete TLS connection, with a JWT whose algorithm is
    /// none, a cookie without Secure, no nosniff, and a gzip body holding an AWS key.
    /// </summary>
    internal static void WriteArchive(string directory, bool withNoSniff = false)
    {
        var writer = new DirectoryArchiveWriter(directory);

        writer.Update(new ConnectionInfo
        {
            Id = 1,
            Authority = new Authority("shop.test", 443, true),
            SslInfo = new SslInfo { SslProtocol = (SslProtocols) 192 /* TLS 1.0 */ },
        });

        var responseHeaders = new List<HeaderFieldInfo>
        {
            new("Content-Type", "text/html; charset=utf-8"),
            new("Content-Encoding", "gzip"),
            new("Set-Cookie", "sid=0123456789abcdef; Path=/; HttpOnly"),
        };

        if (withNoSniff)
            responseHeaders.Add(new HeaderFieldInfo("X-Content-Type-Options", "nosniff"));

        writer.Update(new ExchangeInfo
        {
            Id = 1,
            ConnectionId = 1,
            KnownAuthority = "shop.test",
            KnownPort = 443,
            Secure = true,
            FullUrl = "https://shop.test/account?tab=1",
            RequestHeader = new RequestHeaderInfo
            {
                Method = "GET".AsMemory(),
                Path = "/account?tab=1".AsMemory(),
                Headers =
                {
                    new("Host", "shop.test"),
                    new("Authorization", "Bearer " + UnsignedJwt()),
                },
            },
            ResponseHeader = new ResponseHeaderInfo { StatusCode = 200, Headers = responseHeaders },
            Metrics = new ExchangeMetrics { ReceivedFromProxy = DateTime.UtcNow },
        });

        using var body = writer.CreateResponseBody(1);
        using var gzip = new GZipStream(body, CompressionLevel.Fastest);
        gzip.Write("<html><script>var key = 'AKIAABCDEFGHIJKLMNOP';</script></html>"u8);
    }

    internal static SecurityReportDocument Analyze(string directory, SecurityReportBuildOptions options)
    {
        using var reader = new DirectoryArchiveReader(directory, leaveOpen: true);
        var connections = reader.ReadAllConnections().ToDictionary(c => c.Id);
        var collector = new SecurityReportCollector(new SecurityAnalyzer());

        foreach (var exchange in reader.ReadAllExchanges())
        {
            connections.TryGetValue(exchange.ConnectionId, out var connection);
            collector.Add(exchange, connection, ExchangeBodies.FromArchive(reader, exchange.Id));
        }

        Assert.Empty(collector.Failures);
        return collector.Build(options);
    }

    [Fact]
    public void ArchiveIsAnalysedAndExportedInEveryFormat()
    {
        WriteArchive(_directory);

        var report = Analyze(_directory, new SecurityReportBuildOptions { FailOn = SecuritySeverity.High });

        var checkIds = report.Findings.Select(f => f.CheckId).ToHashSet();
        Assert.Contains("FXZ-HEADER-003", checkIds); // missing X-Content-Type-Options
        Assert.Contains("FXZ-COOKIE-001", checkIds); // cookie without Secure over HTTPS
        Assert.Contains("FXZ-JWT-001", checkIds); // JWT with alg none
        Assert.Contains("FXZ-TLS-001", checkIds); // TLS 1.0
        Assert.Contains("FXZ-SECRET-004", checkIds); // AWS key in the (gzip) response body
        Assert.Equal(1, report.BodiesChecked);
        Assert.Equal("failed", report.Summary.Gate);

        // The secret is redacted in the report.
        var json = SecurityReportExporter.Export(report, SecurityReportFormat.Json);
        Assert.DoesNotContain("AKIAABCDEFGHIJKLMNOP", json);

        var parsed = SecurityReportJson.Parse(json);
        Assert.Equal(report.Findings.Select(f => f.Fingerprint), parsed.Findings.Select(f => f.Fingerprint));

        using var sarif = JsonDocument.Parse(SecurityReportExporter.Export(report, SecurityReportFormat.Sarif));
        var results = sarif.RootElement.GetProperty("runs")[0].GetProperty("results");
        Assert.Equal(report.Findings.Count, results.GetArrayLength());

        var markdown = SecurityReportExporter.Export(report, SecurityReportFormat.Markdown);
        Assert.Contains("FXZ-TLS-001", markdown);
    }

    [Fact]
    public void BaselineKeepsOnlyNewFindingsAndTheGateFollowsThem()
    {
        WriteArchive(_directory);
        var baseline = SecurityReportJson.Parse(SecurityReportJson.Serialize(
            Analyze(_directory, new SecurityReportBuildOptions())));

        // The same exchange, updated in place with nosniff: one finding is fixed, nothing is new.
        WriteArchive(_directory, withNoSniff: true);
        var report = Analyze(_directory, new SecurityReportBuildOptions
        {
            Baseline = baseline,
            NewOnly = true,
            FailOn = SecuritySeverity.Low,
        });

        Assert.Empty(report.Findings);
        Assert.Equal(0, report.Comparison!.New);
        Assert.Equal(1, report.Comparison.Fixed);
        Assert.Equal("FXZ-HEADER-003", Assert.Single(report.FixedFindings!).CheckId);
        Assert.Equal("passed", report.Summary.Gate);
    }

    /// <summary>Needs the response body and the session, so it runs only in the later body pass.</summary>
    private sealed class BodyInSessionCheck : SessionSecurityCheck<object>
    {
        public override SecurityCheckDescriptor Descriptor { get; } = new("TEST-BODY-SESSION", "Body seen in a session",
            SecurityCheckCategory.Leak, SecuritySeverity.Info, SecurityCheckNeeds.ResponseBody | SecurityCheckNeeds.Session)
        {
            Description = "Test check.",
            Remediation = "None.",
        };

        protected override void Observe(ExchangeView exchange, object state, FindingSink sink) =>
            sink.Report(this, FindingEvidence.MissingResponseHeader("X-Test"));
    }

    [Fact]
    public void LaterBodyPassGivesTheSessionToChecksThatNeedBoth()
    {
        WriteArchive(_directory);
        using var reader = new DirectoryArchiveReader(_directory, leaveOpen: true);
        var exchange = reader.ReadAllExchanges().Single();
        var analyzer = new SecurityAnalyzer(checks: [new BodyInSessionCheck()]);
        var session = new SecuritySession();
        var sink = new FindingSink();

        analyzer.Analyze(exchange, null, sink, session);
        Assert.Empty(sink.Findings);

        analyzer.AnalyzeBodies(exchange, null, sink, ExchangeBodies.FromArchive(reader, exchange.Id), session);
        Assert.Equal("TEST-BODY-SESSION", Assert.Single(sink.Findings).Check.Id);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"findings\":[]}")]
    public void MalformedReportIsRefused(string content)
    {
        Assert.Throws<SecurityReportFormatException>(() => SecurityReportJson.Parse(content));
    }
}
