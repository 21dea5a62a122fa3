/*
 * Adapts a System.Diagnostics.Process to the ElevatedChild contract by forwarding the pid, exit
 * state, streams, waiting and disposal to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Draretix.Interop.Privilege
{
    /// <summary>
    /// An elevated child backed by a regular <see cref="Process"/>
    /// (Windows, macOS and Linux launch strategies).
    /// </summary>
    public sealed class ProcessElevatedChild : ElevatedChild
    {
        private readonly Process _process;

        public ProcessElevatedChild(Process process)
        {
            _process = process;
        }

        /// <summary>
        /// The underlying process.
        /// </summary>
        public Process Process => _process;

        public override int Pid => _process.Id;

        public override bool HasExited
        {
            get
            {
                try
                {
                    // Process throws InvalidOperationException when no process is associated with
                    // it; that case is reported as exited.
                    return _process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
            }
        }

        public override int? ExitCode
        {
            get
            {
                try
                {
                    // Null while the child is running, and also null when the same exception
                    // occurs.
                    return _process.HasExited ? (int?)_process.ExitCode : null;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reading a stream that was not redirected throws, so each stream is checked against
        /// StartInfo first; launches through shell execute get null for all three.
        /// </summary>
        public override StreamWriter? StandardInput =>
            _process.StartInfo.RedirectStandardInput ? _process.StandardInput : null;

        public override StreamReader? StandardOutput =>
            _process.StartInfo.RedirectStandardOutput ? _process.StandardOutput : null;

        public override StreamReader? StandardError =>
            _process.StartInfo.RedirectStandardError ? _process.StandardError : null;

        public override Task WaitForExitAsync(CancellationToken cancellationToken = default)
        {
            return _process.WaitForExitAsync(cancellationToken);
        }

        public override ValueTask DisposeAsync()
        {
            // Releases the Process object without killing the child, which keeps running.
            _process.Dispose();

            return ValueTask.CompletedTask;
        }
    }
}
