/*
 * Holds one process-wide static flag, NoCapture, readable and settable anywhere.
 */
namespace Draretix.Desktop.Services;

public class LaunchSetting
{
    public static bool NoCapture { get; set; }
}
