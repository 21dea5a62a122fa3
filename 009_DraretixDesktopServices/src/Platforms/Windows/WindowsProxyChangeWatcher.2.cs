using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;

namespace Draretix.Desktop.Services.Platforms.Windows
{
    /// <summary>
    /// Observes the per user WinINET proxy registry values and raises an event
    /// whenever one of them changes. Uses RegNotifyChangeKeyValue on a native
    /// thread pool wait, no polling and no extra thread.
    /// </summary>
    public sealed class WindowsProxyChangeWatcher : IDisposable
    {
        private const string InternetSettingsKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// Notifies only when a value of the key is set, not on subkey changes.
        /// </summary>
        private const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

        private RegistryKey? _key;
        private AutoResetEvent? _event;
        private RegisteredWaitHandle? _registeredWait;
        private volatile bool _disposed;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
            bool bWatchSubtree,
            int dwNotifyFilter,
            Microsoft.Win32.SafeHandles.SafeWaitHandle? hEvent,
            bool fAsynchronous);

        public event Action? Changed;

        /// <summary>
        /// Opens the WinINET settings key and arms the first notification.
        /// Safe to call on any platform, does nothing outside Windows.
        /// </summary>
        public void Start()
        {
            // A second call after a successful open, or any call after Dispose, does nothing.
            if (!OperatingSystem.IsWindows() || _disposed || _key is not null)
                return;

            OpenAndArm();
        }

        [SupportedOSPlatform("windows")]
        private void OpenAndArm()
        {
            _key = Registry.CurrentUser.OpenSubKey(InternetSettingsKeyPath);
            // Without the key no watch is armed and Changed never fires.
            if (_key is null)
                return;

            _event = new AutoResetEvent(false);

            Arm();
        }

        [SupportedOSPlatform("windows")]
        private void Arm()
        {
            if (_disposed || _key is null || _event is null)
                return;

            // Asynchronous and not watching the subtree: the call returns at once and the event is
            // signalled on the next value change. Each request fires once, so it must be re-armed.
            var status = RegNotifyChangeKeyValue(
                _key.Handle,
                false,
                REG_NOTIFY_CHANGE_LAST_SET,
                _event.SafeWaitHandle,
                true);

            // On a nonzero status no wait is registered and watching stops silently.
            if (status != 0)
                return;

            // The wait fires only once, so each change needs a fresh registration from OnChange.
            _registeredWait = ThreadPool.RegisterWaitForSingleObject(
                _event,
                OnChange,
                null,
                Timeout.Infinite,
                true);
        }

        private void OnChange(object? state, bool timedOut)
        {
            if (_disposed || timedOut)
                return;

            try
            {
                Changed?.Invoke();
            }
            catch
            {
                // never let a subscriber exception escape a thread pool callback
            }

            // Re-arming is needed because both the notification request and the wait registration
            // are one-shot.
            if (OperatingSystem.IsWindows())
                Arm();
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set first so a callback already in flight stops at its next disposed check instead
            // of re-arming.
            _disposed = true;

            // The wait is unregistered before the event it waits on is disposed.
            _registeredWait?.Unregister(null);
            _registeredWait = null;

            _event?.Dispose();
            _event = null;

            _key?.Dispose();
            _key = null;
        }
    }
}
