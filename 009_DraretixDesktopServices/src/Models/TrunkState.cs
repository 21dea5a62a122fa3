using System.Collections.Generic;

namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// An immutable snapshot of the session index: exchanges and connections sorted by id.
    /// </summary>
    public class TrunkState
    {
        public static TrunkState Empty { get; } = new(new List<ExchangeContainer>(), new List<ConnectionContainer>());

        public TrunkState(IList<ExchangeContainer> exchanges, IList<ConnectionContainer> connections)
        {
            Exchanges = exchanges;
            Connections = connections;

            foreach (var exchange in exchanges) {
                if (exchange.Id > MaxExchangeId)
                    MaxExchangeId = exchange.Id;

                if (exchange.ExchangeInfo.Original.ClientErrors.Count > 0)
                    ErrorCount++;
            }
        }

        public IList<ExchangeContainer> Exchanges { get; }

        public IList<ConnectionContainer> Connections { get; }

        public int MaxExchangeId { get; }

        /// <summary>
        /// Number of exchanges that carry at least one client error.
        /// </summary>
        public int ErrorCount { get; }
    }
}
