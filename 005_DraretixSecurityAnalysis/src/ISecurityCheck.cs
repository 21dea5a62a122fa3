/*
 * Every check gives a descriptor, and its Inspect reports findings through the sink.
 */
namespace Draretix.SecurityAnalysis;

public interface ISecurityCheck
{
    SecurityCheckDescriptor Descriptor { get; }

    void Inspect(ExchangeView exchange, FindingSink sink);
}
