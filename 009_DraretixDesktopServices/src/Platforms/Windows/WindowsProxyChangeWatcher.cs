/*
 * Raises Changed whenever a value directly under the current user's Internet Settings key changes.
 * Start opens the key once and arms a one-shot registry notification that signals an auto-reset
 * event. A thread-pool wait on that event calls OnChange, which invokes subscribers and then
 * re-arms for the next change. The _disposed flag, checked in Arm and OnChange, ends the cycle
 * after Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;

namespace Draretix.Desktop.Services.Platforms.Windows;

/// <summary>
/// Watches the current user's WinINet proxy settings
/// (HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings) for changes.
///
/// Uses the native RegNotifyChangeKeyValue API rather than polling.
///
/// Windows-only; <see cref="Start"/> is a no-op on other platforms.
/// </summary>
public sealed class WindowsProxyChangeWatcher : IDisposable
{
    private const string InternetSettingsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    // REG_NOTIFY_CHANGE_LAST_SET: notified when a value of the key changes.
    private const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

    /// <summary>
    /// Safe handles are passed so the key and event handles stay valid for the duration of the
    /// call.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegNotifyChangeKeyValue(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
        bool bWatchSubtree,
        int dwNotifyFilter,
        Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent,
        bool fAsynchronous);

    private RegistryKey? _key;
    private AutoResetEvent? _event;
    private RegisteredWaitHandle? _registeredWait;
    private volatile bool _disposed;
    private readonly object _gate = new();

    /// <summary>Fires (on a thread-pool thread) when the proxy settings change.</summary>
    public event Action? Changed;

    public void Start()
    {
        // A second Start after a successful open is ignored because _key is already set. If the
        // key could not be opened, _key stays null and a later Start tries again.
        if (!OperatingSystem.IsWindows() || _disposed || _key is not null)
            return;

        OpenAndArm();
    }

    [SupportedOSPlatform("windows")]
    private void OpenAndArm()
    {
        // Opened read-only, which is enough to register for change notifications.
        _key = Registry.CurrentUser.OpenSubKey(InternetSettingsKeyPath);
        if (_key is null)
            return;

        _event = new AutoResetEvent(false);
        Arm();
    }

    /// <summary>
    /// (Re)arms the one-shot notification and registers a wait on the event. RegNotifyChangeKeyValue
    /// delivers a single notification per call, so this must be re-armed after each one.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void Arm()
    {
        lock (_gate)
        {
            if (_disposed || _key is null || _event is null)
                return;

            // bWatchSubtree false limits notifications to values of this key itself, and fAsynchronous
            // true returns at once so the event is signalled later.
            var rc = RegNotifyChangeKeyValue(
                _key.Handle,
                false,
                REG_NOTIFY_CHANGE_LAST_SET,
                _event.SafeWaitHandle,
                true);

            if (rc != 0)
                return; // key gone or access lost — give up quietly; proxy watching is best-effort

            // executeOnlyOnce is true, so the wait fires once per arm to match the one-shot
            // notification. With Timeout.Infinite, OnChange never sees timedOut set by a timeout.
            _registeredWait = ThreadPool.RegisterWaitForSingleObject(_event, OnChange, null, Timeout.Infinite, true);
        }
    }

    private void OnChange(object? state, bool timedOut)
    {
        if (_disposed || timedOut)
            return;

        try
        {
            // Changes made after the notification fired and before Arm runs again are not reported
            // separately, so handlers should reread the settings rather than count events.
            Changed?.Invoke();
        }
        catch
        {
            // never let a subscriber fault crash the proxy process
        }

        // Re-arming only after the handlers run means a handler that itself edits the proxy
        // settings does not trigger itself.
        if (OperatingSystem.IsWindows())
            Arm();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before releasing handles so a callback already queued returns early instead of
        // re-arming on a disposed event.
        _disposed = true;

        lock (_gate)
        {
            _registeredWait?.Unregister(null);
            _registeredWait = null;

            _event?.Dispose();
            _event = null;

            _key?.Dispose();
            _key = null;
        }
    }
}
