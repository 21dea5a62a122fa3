/*
 * Lets registered sidecars run as root without a password prompt by calling a native helper
 * library through P/Invoke. IsAvailable gates its use: it checks the OS version and an environment
 * switch, then probes the helper's version under a lock, caches only a matching answer and records
 * each failure in UnavailableReason. The static constructor installs ResolveLibrary before any
 * native call, so the library is loaded from an explicit path, a nearby folder or the default
 * search. LaunchSidecarAsync marshals the id and arguments to UTF-8, calls the helper off the
 * calling thread and wraps the returned descriptor and pid in a MacosElevatedSidecar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Draretix.Interop.Privilege.Macos
{
    /// <summary>
    /// Client of the fluxzyelevate privileged helper.
    ///
    /// The helper runs registered sidecars as root without any
    /// per-launch password prompt.
    ///
    /// Availability rules, in order: macOS 13 or later, not disabled
    /// through the environment, helper library present, protocol version
    /// compatible. When unavailable the caller keeps using the classic
    /// per-launch authorization prompt.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static class MacosPrivilegedHelper
    {
        private const string LibraryName = "fluxzyelevate";

        /// <summary>
        /// Compared by exact string equality with what the helper reports; any other value, such as
        /// "2", makes IsAvailable false with a version-mismatch reason.
        /// </summary>
        public const string ExpectedVersion = "1";

        /// <summary>
        /// The flag is only read and written while holding this lock, so concurrent first reads of
        /// IsAvailable probe the helper one after another rather than in parallel.
        /// </summary>
        private static readonly object ProbeLock = new object();
        private static bool _probedAvailable;

        public static bool IsAvailable
        {
            get
            {
                if (!OperatingSystem.IsMacOSVersionAtLeast(13))
                {
                    UnavailableReason = "requires macOS 13 or later";
                    
                    return false;
                }

                // Any casing of FALSE disables the helper; an unset variable or any other value
                // lets the probe go on.
                if (string.Equals(
                        Environment.GetEnvironmentVariable("DRARETIX_MACOS_HELPER"), "FALSE",
                        StringComparison.OrdinalIgnoreCase))
                {
                    UnavailableReason = "disabled by DRARETIX_MACOS_HELPER=FALSE";
                    return false;
                }

                lock (ProbeLock)
                {
                    // A positive answer is cached. A failure is never cached:
                    // the helper may become available later.
                    if (_probedAvailable)
                        return true;
                    var version = TryGetHelperVersion(out var error);
                    if (version == null)
                    {
                        UnavailableReason = error ?? "helper did not answer";
                        
                        return false;
                    }

                    if (version != ExpectedVersion)
                    {
                        UnavailableReason = $"helper protocol version {version}, expected {ExpectedVersion}";
                        
                        return false;
                    }

                    // UnavailableReason is not reset here, so after a success it still holds the
                    // text of the last failed probe, if there was one.
                    _probedAvailable = true;
                    
                    return true;
                }
            }
        }

        /// <summary>
        /// Why <see cref="IsAvailable"/> is <c>false</c> (last probe only).
        /// </summary>
        public static string UnavailableReason { get; private set; } = "not probed yet";

        // Resolve the native helper library from known locations.
        static MacosPrivilegedHelper()
        {
            // The static constructor runs before the first native method of this class is called,
            // so every helper import goes through ResolveLibrary.
            NativeLibrary.SetDllImportResolver(typeof(MacosPrivilegedHelper).Assembly, ResolveLibrary);
        }

        /// <summary>
        /// Launches the sidecar registered under <paramref name="sidecarId"/>
        /// as root through the privileged helper.
        /// </summary>
        public static Task<MacosElevatedSidecar> LaunchSidecarAsync(string sidecarId, string[] args)
        {
            // Runs the blocking native launch on the thread pool; a rejected launch surfaces as an
            // exception when the task is awaited.
            return Task.Run(() => LaunchSidecar(sidecarId, args));
        }

        /// <summary>
        /// Returns the helper protocol version, or <c>null</c> when the
        /// helper is unreachable (not installed, not authorized, ...).
        /// </summary>
        public static string? TryGetHelperVersion()
        {
            return TryGetHelperVersion(out _);
        }

        /// <summary>
        /// Turns library load failures into a null result with a readable reason, so IsAvailable
        /// can fall back instead of handling exceptions.
        /// </summary>
        public static string? TryGetHelperVersion(out string? error)
        {
            error = null;
            try
            {
                // Status 0 means success and the version comes from the first out pointer; any
                // other status reads and frees the error pointer instead.
                if (flx_elevate_get_version(out var version, out var errorPtr) == 0)
                    return ConsumeString(version);

                error = ConsumeString(errorPtr) ?? "unknown XPC error";
                
                return null;
            }
            catch (DllNotFoundException)
            {
                error = "libfluxzyelevate.dylib not found";
                
                return null;
            }
            catch (EntryPointNotFoundException e)
            {
                error = "libfluxzyelevate.dylib is missing an entry point: " + e.Message;
                
                return null;
            }
            catch (BadImageFormatException)
            {
                error = "libfluxzyelevate.dylib could not be loaded (wrong architecture or macOS version)";
                
                return null;
            }
        }

        private static MacosElevatedSidecar LaunchSidecar(string sidecarId, string[] args)
        {
            // These unmanaged UTF-8 copies must outlive the native call and are freed in the
            // finally block.
            var idPtr = Marshal.StringToCoTaskMemUTF8(sidecarId);
            var argPtrs = new IntPtr[args.Length];

            try
            {
                // If marshalling throws partway, the remaining slots stay IntPtr.Zero, and the
                // cleanup loop skips them.
                for (var i = 0; i < args.Length; i++)
                    argPtrs[i] = Marshal.StringToCoTaskMemUTF8(args[i]);

                var status = flx_elevate_launch_sidecar(
                    idPtr, argPtrs, argPtrs.Length, out var fd, out var pid, out var errorPtr);

                if (status != 0)
                {
                    var error = ConsumeString(errorPtr) ?? "unknown error";
                    
                    throw new InvalidOperationException(
                        $"Privileged helper rejected launch of '{sidecarId}': {error}");
                }

                // fd may be negative when the helper gave no control channel; the sidecar then
                // exposes null standard streams.
                return new MacosElevatedSidecar(fd, pid);
            }
            finally
            {
                Marshal.FreeCoTaskMem(idPtr);
                
                foreach (var ptr in argPtrs)
                {
                    if (ptr != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(ptr);
                }
            }
        }

        private static IntPtr ResolveLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // The resolver sees every import of this assembly, including libc; returning
            // IntPtr.Zero for other names leaves them to the default loader.
            if (libraryName != LibraryName)
                return IntPtr.Zero;

            var candidates = new List<string>();
            // Candidates are tried in order: the environment path, then the file next to this
            // assembly, then the one in the application base folder; the first that exists and
            // loads wins.
            var envPath = Environment.GetEnvironmentVariable("DRARETIX_ELEVATE_DYLIB");

            if (!string.IsNullOrEmpty(envPath))
                candidates.Add(envPath);

            var assemblyDir = Path.GetDirectoryName(assembly.Location);

            if (!string.IsNullOrEmpty(assemblyDir))
                candidates.Add(Path.Combine(assemblyDir, "libfluxzyelevate.dylib"));

            candidates.Add(Path.Combine(AppContext.BaseDirectory, "libfluxzyelevate.dylib"));

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
                    return handle;
            }

            // Fall back to the default library search.
            return NativeLibrary.TryLoad("libfluxzyelevate.dylib", out var systemHandle)
                ? systemHandle
                : IntPtr.Zero;
        }

        /// <summary>
        /// Copies a helper-allocated string, then releases it with the helper's own free function,
        /// so each helper out-pointer must pass through here once; a zero pointer returns null
        /// without a native call.
        /// </summary>
        private static string? ConsumeString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;

            var value = Marshal.PtrToStringUTF8(ptr);
            flx_elevate_string_free(ptr);

            return value;
        }

        private static void FreeIfSet(IntPtr ptr)
        {
            if (ptr != IntPtr.Zero)
                flx_elevate_string_free(ptr);
        }

        [DllImport(LibraryName)]
        private static extern int flx_elevate_launch_sidecar(
            IntPtr sidecarId, IntPtr[] argv, int argc,
            out int outFd, out int outPid, out IntPtr outErr);

        [DllImport(LibraryName)]
        private static extern int flx_elevate_get_version(
            out IntPtr outVersion, out IntPtr outErr);

        [DllImport(LibraryName)]
        private static extern void flx_elevate_string_free(IntPtr str);
    }
}
