/*
 * Carries a list of exchange ids that is empty, not null, by default.
 */
using System.Collections.Generic;

namespace Draretix.Desktop.Services.Models;

public class PinExchangeRequest
{
    public List<int> ExchangeIds { get; set; } = new();
}
