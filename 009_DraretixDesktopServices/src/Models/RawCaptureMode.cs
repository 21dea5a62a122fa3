/*
 * Raw capture setting: None, inside this process or out of process; values 1 to 3.
 */
namespace Draretix.Desktop.Services.Models
{
    public enum RawCaptureMode
    {
        None = 1,

        InProcess = 2,

        OutProcess = 3
    }
}
