/*
 * Fixed timing values for the ephemeral wait; the total, 600000 milliseconds, equals ten minutes.
 */
namespace Draretix.Desktop.Services
{
    public static class DesktopConstants
    {
        // Ephemeral wait
        public static readonly int EphemeralKeyPoolingInterval = 1000;
        public static readonly int EphemeralKeyTotalWaitMillis = 600000;
    }
}
