using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Draretix.Interop.Privilege.Macos
{
    /// <summary>
    /// An elevated child backed by the fluxzyelevate privileged helper,
    /// which is responsible for running the sidecar with root privileges.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public sealed class MacosElevatedSidecar : ElevatedChild
    {
        // kill(pid, 0) reports EPERM when the process is alive
        // but cannot be signaled by the current user.
        private const int EPERM = 1;


        private readonly Socket? _socket;
        private readonly NetworkStream? _stream;
        private readonly StreamWriter? _writer;
        private readonly StreamReader? _reader;
        private bool _disposed;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        internal MacosElevatedSidecar(int fd, int pid)
        {
            Pid = pid;

            // fd < 0 is a valid answer: "launched, pid known, no control channel".
            if (fd >= 0)
            {
                var safeHandle = new SafeSocketHandle(fd, ownsHandle: true);
                _socket = new Socket(safeHandle);
                _stream = new NetworkStream(_socket, ownsSocket: true);
                _writer = new StreamWriter(_stream) { AutoFlush = true };
                _reader = new StreamReader(_stream);
            }
        }

        public override int Pid { get; }

        /// <summary>
        /// <c>false</c> when the sidecar kept its original standard in/out.
        /// </summary>
        public bool HasControlChannel => _stream != null;

        public override StreamWriter? StandardInput => _writer;

        public override StreamReader? StandardOutput => _reader;

        public override StreamReader? StandardError => null;
        
        public override bool HasExited => !ProcessExists(Pid);

        public override int? ExitCode => null;
        
        public override async Task WaitForExitAsync(CancellationToken cancellationToken = default)
        {
            while (!HasExited)
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }

        public override async ValueTask DisposeAsync()
        {
            if (_disposed)
                return;

            _disposed = true;

            if (_stream != null)
            {
                try
                {
                    await _stream.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Already torn down on the other end.
                }
            }

            _socket?.Dispose();
        }

        private static bool ProcessExists(int pid)
        {
            if (kill(pid, 0) == 0)
                return true;

            return Marshal.GetLastPInvokeError() == EPERM;
        }
    }
}
