namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// A row of the exchange list.
    /// </summary>
    public interface IExchangeLine
    {
        int Id { get; }
    }
}
