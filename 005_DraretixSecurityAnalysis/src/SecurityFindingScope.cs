/*
 * Whether a finding applies to one exchange or a whole connection.
 */
namespace Draretix.SecurityAnalysis;

public enum SecurityFindingScope
{
    Exchange,
    Connection
}
