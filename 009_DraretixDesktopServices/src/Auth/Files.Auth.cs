namespace Draretix.Desktop.Services;

/// <summary>
/// The license issuer certificates and revoked serial list (src/Resources). pub and pub_long are
/// placeholders: self-signed certificates whose private key was discarded when they were made, so
/// no license certificate chains to them and none can pass.
/// </summary>
internal static partial class Files
{
    internal static byte[] pub => ReadResource("pub.pem");

    internal static byte[] pub_long => ReadResource("pub_long.pem");

    /// <summary>
    /// ASCII, one serial number a line; empty, as no license was ever issued under the placeholders.
    /// </summary>
    internal static byte[] revoked_serials => ReadResource("revoked_serials.txt");
}
