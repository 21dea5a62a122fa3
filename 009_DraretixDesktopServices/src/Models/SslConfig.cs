/*
 * TLS choice: none, the operating system default, or BouncyCastle; values 1 to 3.
 */
namespace Draretix.Desktop.Services.Models
{
    public enum SslConfig
    {
        NoSsl = 1,

        OsDefault = 2,

        BouncyCastle = 3,
    }
}
