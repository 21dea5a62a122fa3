#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Draretix.Interop.Privilege
{
    /// <summary>
    /// A privileged child process started through
    /// <see cref="PrivilegedProcessLauncher.RunElevatedAsync"/>.
    /// </summary>
    /// <remarks>
    /// On Windows, macOS and desktop Linux the child is a regular
    /// elevated process (<see cref="ProcessElevatedChild"/>).
    /// On macOS, when the optional fluxzyelevate privileged helper
    /// is available, the launch is delegated to it instead of
    /// per-launch administrator prompts (macOS 13 or later only).
    /// </remarks>
    public abstract class ElevatedChild : IAsyncDisposable
    {
        /// <summary>
        /// The process id of the elevated child.
        /// </summary>
        public abstract int Pid { get; }
        
        public abstract bool HasExited { get; }

        /// <summary>
        /// The exit code of the elevated child,
        /// or <c>null</c> when not available
        /// (process still running, or helper manages the child).
        /// </summary>
        public abstract int? ExitCode { get; }

        /// <summary>
        /// Standard input of the elevated child,
        /// <c>null</c> when not redirected.
        /// </summary>
        public abstract System.IO.StreamWriter? StandardInput { get; }

        /// <summary>
        /// Standard output of the elevated child,
        /// <c>null</c> when not redirected.
        /// </summary>
        public abstract System.IO.StreamReader? StandardOutput { get; }

        /// <summary>
        /// Standard error of the elevated child,
        /// <c>null</c> when not redirected.
        /// </summary>
        public abstract System.IO.StreamReader? StandardError { get; }

        /// <summary>
        /// Waits for the elevated child to exit.
        /// </summary>
        public abstract Task WaitForExitAsync(CancellationToken cancellationToken = default);

        public abstract ValueTask DisposeAsync();
    }
}
