using Draretix.Formatters;

namespace Draretix.Desktop.Services.Formatters;

/// <summary>
/// Producer for "extra" formatting results that the desktop layers on top of the
/// built-in formatting results.
/// </summary>
public interface IExtraFormattingProducer
{
    /// <summary>
    /// Implementations that don't override InsertIndex get -1 from the default interface member.
    /// </summary>
    FormattingResultTarget Target { get; }

    FormattingResult Build(ExchangeInfo exchangeInfo, ProducerContext context);

    /// <summary>
    /// Position in the results list; <c>-1</c> by default.
    /// </summary>
    int InsertIndex => -1;
}
