namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// Options of the exchange comparison view, kept with the other settings.
    /// </summary>
    public class ExchangeDiffOptions
    {
    }
}
