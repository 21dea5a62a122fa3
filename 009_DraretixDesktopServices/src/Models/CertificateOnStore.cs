namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// A certificate of the user's store, as listed for selection.
    /// </summary>
    public record CertificateOnStore(string Thumbprint, string Subject);
}
