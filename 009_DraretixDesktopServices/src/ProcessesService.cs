using System.Diagnostics;

namespace Draretix.Desktop.Services;

public class ProcessesService
{
    public IEnumerable<RunningProcessInfo> GetRunningProcesses()
    {
        var processes = new List<RunningProcessInfo>();

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Reading details of a process that exited or is protected can throw, and such
                // processes are skipped rather than ending the listing.
                processes.Add(new RunningProcessInfo(process.Id, process.ProcessName));
            }
            catch
            {
                // Ignore inaccessible processes (e.g. system protected)
            }
        }

        return processes;
    }
}
