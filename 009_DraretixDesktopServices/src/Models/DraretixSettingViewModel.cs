/*
 * Holds four boolean flags of a settings object so they can be edited apart from it. The copying
 * constructor reads the four flags and ApplyToSetting writes the same four back, so a flag added
 * to one must be added to the other.
 */
namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// The editable part of a DraretixSetting, copied at construction and written back by
    /// ApplyToSetting.
    /// </summary>
    public class DraretixSettingViewModel
    {
        /// <summary>
        /// Leaves all four flags false.
        /// </summary>
        public DraretixSettingViewModel()
        {
        }

        public DraretixSettingViewModel(DraretixSetting setting)
        {
            CaptureRawPacket = setting.CaptureRawPacket;
            OutOfProcCapture = setting.OutOfProcCapture;
            GlobalSkipSslDecryption = setting.GlobalSkipSslDecryption;
            UseBouncyCastle = setting.UseBouncyCastle;
        }

        public bool CaptureRawPacket { get; set; }

        public bool OutOfProcCapture { get; set; }

        public bool GlobalSkipSslDecryption { get; set; }

        public bool UseBouncyCastle { get; set; }

        public void ApplyToSetting(DraretixSetting setting)
        {
            setting.CaptureRawPacket = CaptureRawPacket;
            setting.OutOfProcCapture = OutOfProcCapture;
            setting.GlobalSkipSslDecryption = GlobalSkipSslDecryption;
            setting.UseBouncyCastle = UseBouncyCastle;
        }
    }
}
