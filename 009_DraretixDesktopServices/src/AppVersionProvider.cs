/*
 * Builds one AppVersion at construction from three environment variables, using "n/c" for any
 * variable that is unset, and exposes it read-only.
 */
using System;
using Draretix.Desktop.Services.Models;

namespace Draretix.Desktop.Services
{
    public class AppVersionProvider
    {
        public AppVersionProvider()
        {
            Version = new AppVersion(
                Environment.GetEnvironmentVariable("DraretixVersion") ?? "n/c",
                Environment.GetEnvironmentVariable("DraretixEngineVersion") ?? "n/c",
                Environment.GetEnvironmentVariable("DraretixDesktopVersion") ?? "n/c");
        }

        public AppVersion Version { get; }
    }
}
