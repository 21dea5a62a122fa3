namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// An exchange of the session index, keyed by its id (the counterpart of ConnectionContainer).
    /// </summary>
    public class ExchangeContainer
    {
        public ExchangeContainer(ExchangeInfo exchangeInfo)
        {
            Id = exchangeInfo.Id;
            ExchangeInfo = new ExchangeEntry(exchangeInfo);
        }

        public int Id { get; }

        public ExchangeEntry ExchangeInfo { get; }
    }
}
