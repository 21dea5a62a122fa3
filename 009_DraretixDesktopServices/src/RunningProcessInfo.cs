/*
 * Pairs a process ID with its name for one running process.
 */
namespace Draretix.Desktop.Services;

public record RunningProcessInfo(int Pid, string Name);
