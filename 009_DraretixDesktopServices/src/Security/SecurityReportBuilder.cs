/*
 * Builds a security report from the exchanges of the current capture, on a background task, and
 * renders it as JSON, SARIF or Markdown or writes it to a file. The constructor subscribes to a
 * stream of capture contents and keeps only the latest one. BuildAsync checks the settings and
 * parses the request on the calling thread. It then takes one snapshot of the exchanges and
 * connections and feeds every finished exchange to a collector. Archived bodies are read for every
 * exchange on a deep scan, and otherwise only for the exchanges the finding index names.
 * ExportAsync and ExportToFileAsync add format parsing, rendering and the file write on top of
 * BuildAsync.
 */
using Draretix.Desktop.Services.Models;
using Draretix.Readers;
using Draretix.SecurityAnalysis;
using Draretix.SecurityAnalysis.Reporting;
using Microsoft.Extensions.Logging;

namespace Draretix.Desktop.Services.Security;

/// <summary>
/// Builds the security report from the exchanges of the current capture, reading
/// the archived bodies of the exchanges that need them.
/// </summary>
public sealed class SecurityReportBuilder : IDisposable
{
    // Exchanges are converted in bounded slices so a cancellation is noticed
    // between two slices.
    private const int SliceSize = 256;

    // A baseline read from disk is refused above this size so it cannot be used to
    // balloon memory: it is parsed into a report document held in memory.
    private const long MaxBaselineLength = 64L * 1024 * 1024;

    private readonly SecuritySettingManager _settings;
    private readonly ILogger<SecurityReportBuilder> _logger;
    /// <summary>
    /// Optional: when this is null, a scan that is not deep selects no exchanges, so no bodies are
    /// read.
    /// </summary>
    private readonly SecurityFindingIndex? _index;
    /// <summary>
    /// Optional: when this is null, no bodies are ever read, even on a deep scan.
    /// </summary>
    private readonly Func<Task<IArchiveReader?>>? _readerFactory;
    private readonly IDisposable _subscription;

    // Written by the change stream thread and read by the builder.
    private volatile IExchangeSnapshotSource? _content;

    public SecurityReportBuilder(
        SecuritySettingManager settings,
        IObservable<IExchangeSnapshotSource?> contentObservable,
        ILogger<SecurityReportBuilder> logger,
        SecurityFindingIndex? index = null,
        Func<Task<IArchiveReader?>>? readerFactory = null)
    {
        _settings = settings;
        _logger = logger;
        _index = index;
        _readerFactory = readerFactory;
        // Each new value replaces the previous one, so the last content the stream emitted is the
        // one used by the next build.
        _subscription = contentObservable.Subscribe(content => { _content = content; });
    }

    /// <summary>Builds the report document. No file is written.</summary>
    public Task<SecurityReportDocument> BuildAsync(SecurityReportRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        request ??= new SecurityReportRequest();

        // BuildAsync is not async, so this check and the request parsing below throw synchronously
        // to the caller instead of returning a faulted task.
        if (_settings.Current.Mode == SecurityAnalysisMode.Off)
        {
            throw new DesktopException(
                "Security insights are switched off. Turn them on in Settings > Security insights.");
        }

        // The severity comes from a string, so a bad value is reported as an error message.
        var failOn = ParseSeverity(request.FailOn);

        // The baseline is read on the calling thread, before the background task starts, including
        // any file read.
        var baseline = ReadBaseline(request);
        if (request.NewOnly && baseline == null)
        {
            throw new DesktopException("Listing only the new findings needs a baseline to compare with.");
        }
        var analyzer = _settings.Analyzer;
        // The volatile field is read once, so the snapshot and the report's Source come from the
        // same content even if the stream changes during the build.
        var content = _content;

        // The analysis is synchronous work, so it runs off the caller.
        return Task.Run(async () =>
        {
            // With no content, the report covers zero exchanges instead of failing.
            var snapshot = content?.Snapshot() ?? (Array.Empty<ExchangeInfo>(), Array.Empty<ConnectionInfo>());
            var exchanges = snapshot.Item1;
            var connections = snapshot.Item2;

            // A deep scan reads the archived bodies of every exchange; otherwise only
            // those of the exchanges the index flagged with body findings are read.
            HashSet<int>? wanted = request.Deep ? null : _index?.GetExchangeIdsWithBodyFindings().ToHashSet();
            // The archive is opened only when there is a factory and at least one exchange can
            // need bodies. Whenever wanted is null and the scan is not deep, archive stays null.
            // That is why the wanted! below is only reached when wanted is set.
            var archive = _readerFactory != null && (request.Deep || wanted is { Count: > 0 })
                ? await _readerFactory().ConfigureAwait(false)
                : null;

            try
            {
                var connectionById = new Dictionary<int, ConnectionInfo>(connections.Length);
                foreach (var connection in connections)
                {
                    // When ids are duplicated, the last connection with that id wins.
                    connectionById[connection.Id] = connection;
                }

                var collector = new SecurityReportCollector(analyzer);

                for (var index = 0; index < exchanges.Length; index++)
                {
                    // Cancellation is checked at indexes 0, 256, 512 and so on. For example, 600
                    // exchanges are checked three times.
                    if (index % SliceSize == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    var exchange = exchanges[index];

                    // A pending exchange has no response to check yet.
                    if (exchange.Pending)
                    {
                        continue;
                    }

                    // An exchange whose connection is missing is still analysed, with a null
                    // connection.
                    connectionById.TryGetValue(exchange.ConnectionId, out var connection);

                    // The factory may return null when there is no file state. In that case every
                    // exchange gets null bodies.
                    var bodies = archive != null && (request.Deep || wanted!.Contains(exchange.Id))
                        ? ExchangeBodies.FromArchive(archive, exchange.Id)
                        : null;

                    collector.Add(exchange, connection, bodies);
                }

                // One error log per failed check.
                foreach (var failure in collector.Failures.DistinctBy(f => f.CheckId))
                {
                    _logger.LogError(
                        failure.Exception,
                        "Security check {CheckId} failed on exchange {ExchangeId} while building a report",
                        failure.CheckId, failure.ExchangeId);
                }

                try
                {
                    // ToolVersion is null when the variable is unset, and any leading 'v' is
                    // removed. Source is set only when the content is a
                    // FileContentOperationManager.
                    return collector.Build(new SecurityReportBuildOptions
                    {
                        ToolVersion =
                            Environment.GetEnvironmentVariable("DraretixDesktopVersion")?.TrimStart('v'),
                        Source = (content as FileContentOperationManager)?.State.MappedFileName,
                        FailOn = failOn,
                        Baseline = baseline,
                        NewOnly = request.NewOnly,
                    });
                }
                catch (SecurityReportFormatException e)
                {
                    // Rewrapped so callers only need to handle DesktopException for format errors
                    // in the build.
                    throw new DesktopException(e.Message);
                }
            }
            finally
            {
                // The archive is disposed on success, failure and cancellation alike.
                archive?.Dispose();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Builds the report and renders it in the requested format.
    /// </summary>
    public async Task<(SecurityReportDocument Report, SecurityReportFormat Format, string Content)> ExportAsync(
        SecurityReportRequest request, CancellationToken cancellationToken = default)
    {
        // The format is parsed before building, so an unknown format fails before any analysis
        // runs.
        var format = ParseFormat(request.Format);
        var document = await BuildAsync(request, cancellationToken).ConfigureAwait(false);
        return (document, format, SecurityReportExporter.Export(document, format));
    }

    /// <summary>Builds the report and writes it to <see cref="SecurityReportRequest.FileName"/>.</summary>
    public async Task<SecurityExportResult> ExportToFileAsync(SecurityReportRequest request,
        CancellationToken cancellationToken = default)
    {
        // Checked before the report is built, so a missing name costs no analysis.
        if (string.IsNullOrWhiteSpace(request.FileName))
        {
            throw new DesktopException("No file name was given for the security report.");
        }

        var (document, format, content) = await ExportAsync(request, cancellationToken).ConfigureAwait(false);

        try
        {
            // A cancellation here is not among the caught types, so it propagates as-is.
            await File.WriteAllTextAsync(request.FileName, content, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            throw new DesktopException($"The security report could not be written: {e.Message}");
        }

        // The format name is lower-cased, for example Sarif becomes "sarif".
        return new SecurityExportResult(request.FileName, format.ToString().ToLowerInvariant(), document.Summary,
            document.Comparison);
    }

    public void Dispose()
    {
        // Stops updates to the stored content. A build already running keeps the content it
        // captured.
        _subscription.Dispose();
    }

    /// <summary>
    /// Blank or null input gives Json. Matching ignores case and surrounding spaces, so " MD "
    /// gives Markdown.
    /// </summary>
    public static SecurityReportFormat ParseFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return SecurityReportFormat.Json;
        }

        return format.Trim().ToLowerInvariant() switch
        {
            "json" => SecurityReportFormat.Json,
            "sarif" => SecurityReportFormat.Sarif,
            "markdown" or "md" => SecurityReportFormat.Markdown,
            _ => throw new DesktopException($"Unknown security report format '{format}'. Use json, sarif or markdown.")
        };
    }

    public static SecuritySeverity? ParseSeverity(string? severity)
    {
        if (string.IsNullOrWhiteSpace(severity))
        {
            return null;
        }

        // Only enum names are compared, case-insensitively after trimming, so "high" matches High
        // but a numeric string never matches. Blank input means no failing severity.
        foreach (SecuritySeverity value in Enum.GetValues<SecuritySeverity>())
        {
            if (value.ToString().Equals(severity.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        throw new DesktopException($"Unknown severity '{severity}'. Use High, Medium, Low or Info.");
    }

    /// <summary>
    /// Reads the baseline: an inline security report object, or the report document
    /// at <see cref="SecurityReportRequest.BaselineFileName"/>.
    /// </summary>
    private static SecurityReportDocument? ReadBaseline(SecurityReportRequest request)
    {
        try
        {
            // An inline baseline takes precedence when a file name is also given.
            if (request.Baseline != null)
            {
                // A string is used as-is, and any other object is turned into text with ToString.
                // A null from ToString becomes an empty string before parsing.
                var text = request.Baseline as string ?? request.Baseline.ToString();
                return SecurityReportJson.Parse(text ?? string.Empty);
            }

            if (string.IsNullOrWhiteSpace(request.BaselineFileName))
            {
                return null;
            }

            // An invalid path can make FileInfo throw ArgumentException or NotSupportedException,
            // which the catch below turns into a DesktopException.
            var info = new FileInfo(request.BaselineFileName);
            if (!info.Exists)
            {
                throw new DesktopException($"The baseline file does not exist: {request.BaselineFileName}");
            }

            // The length is checked before the file is read, so an oversized file is never loaded.
            if (info.Length > MaxBaselineLength)
            {
                throw new DesktopException("The baseline file is too large to be a security report.");
            }

            return SecurityReportJson.Parse(File.ReadAllText(info.FullName));
        }
        catch (SecurityReportFormatException e)
        {
            throw new DesktopException($"The baseline cannot be used. {e.Message}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            throw new DesktopException($"The baseline file could not be read: {e.Message}");
        }
    }
}
