using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Draretix.Interop.Tun2socks.Cli.Clients
{
    internal static class TunnelHostHelper
    {
        /// <summary>
        /// Returns a full path to the launched binary, which is this same assembly.
        /// </summary>
        public static string GetExecutableCommandName()
        {
            // The helper is this same program: drop the ".dll" suffix and, on Windows,
            // use the ".exe" beside it.
            var fileInfo = new FileInfo(typeof(TunnelHost).Assembly.Location);

            var fullName = fileInfo.FullName;

            if (fullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the four characters of ".dll"; on other platforms the extensionless
                // apphost beside it is used.
                fullName = fullName[..^4];

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    fullName += ".exe";
                }
            }

            return fullName;
        }
    }
}
