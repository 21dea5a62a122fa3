/*
 * A check that can also return a fix proposal for a host and key, or null.
 */
namespace Draretix.SecurityAnalysis;

public interface IFixProposer : ISecurityCheck
{
    SecurityFixProposal? ProposeFix(string host, string? key);
}
