/*
 * A mutable record of a local process: its id, its executable path and its command line, the last
 * two null when unknown.
 */
namespace Draretix.Utils.ProcessTracking;

/// <summary>
/// The local process behind a connection.
/// </summary>
public class ProcessInfo
{
    public ProcessInfo()
    {
    }

    public ProcessInfo(int processId, string? processPath, string? commandLine)
    {
        ProcessId = processId;
        ProcessPath = processPath;
        CommandLine = commandLine;
    }

    public int ProcessId { get; set; }

    public string? ProcessPath { get; set; }

    public string? CommandLine { get; set; }
}
