/*
 * Writes log entries from every logger it creates to one file opened in append mode, with all
 * writes serialized under a single lock so lines never interleave. The constructor opens the file
 * once. If that fails, the writer stays null, every logger reports itself disabled, and entries
 * are dropped before formatting. Each logger filters by the factory's minimum level, formats the
 * message and passes it to Write, which stamps UTC time, level and category. Dispose closes the
 * writer under the same lock, after which writes do nothing.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Draretix.Interop.Tun2socks.Cli;

/// <summary>
/// Appends the sidecar's log entries at or above a minimum level to one file, one line per entry.
/// </summary>
internal sealed class FileTunnelLoggerFactory : ILoggerFactory
{
    private readonly LogLevel _minLevel;
    private readonly object _gate = new();
    private StreamWriter? _writer;

    public FileTunnelLoggerFactory(string path, LogLevel minLevel)
    {
        _minLevel = minLevel;

        try
        {
            // FileShare.ReadWrite lets other processes open the file while it is held. AutoFlush
            // pushes each line through to the stream as it is written rather than holding it in
            // the writer's buffer.
            _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                AutoFlush = true
            };
        }
        catch
        {
            // No log file (read-only temp directory, ...): the tunnel still runs, unlogged.
            _writer = null;
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileTunnelLogger(this, categoryName);

    public void AddProvider(ILoggerProvider provider)
    {
        // All entries go to the file.
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // The timestamp is UTC with milliseconds and uses the invariant culture, so the line
        // layout does not depend on the machine's locale.
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] {category}: {message}");

        if (exception != null)
            line += Environment.NewLine + exception;

        lock (_gate)
        {
            try
            {
                _writer?.WriteLine(line);
            }
            catch
            {
                // Logging never stops the tunnel.
            }
        }
    }

    private sealed class FileTunnelLogger(FileTunnelLoggerFactory factory, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None is excluded explicitly because it is the highest LogLevel value and would otherwise
        /// pass any minimum level.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && logLevel >= factory._minLevel && factory._writer != null;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            factory.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
