namespace Draretix.Clipboard;

/// <summary>
/// InMemory puts the bodies into the payload itself; InArchive leaves them in the source archive,
/// from which the paste copies them.
/// </summary>
public enum CopyOptionType
{
    InMemory,
    InArchive
}

/// <param name="OptionType">Where the bodies travel.</param>
/// <param name="MaxLength">Bodies longer than this are left out; null for no limit.</param>
/// <param name="SourceDirectory">The source archive directory for InArchive; null takes the
/// directory of the reader copied from.</param>
/// <param name="IncludeConnections">Whether the connections of the exchanges are copied too.</param>
public record CopyPolicy(CopyOptionType OptionType, long? MaxLength, string? SourceDirectory, bool IncludeConnections);

/// <summary>
/// Applies a CopyPolicy to each body of a copy.
/// </summary>
public class CopyPolicyEnforcer
{
    public CopyPolicyEnforcer(CopyPolicy policy)
    {
        Policy = policy;
    }

    public CopyPolicy Policy { get; }

    public bool AcceptBody(long length)
    {
        return Policy.MaxLength == null || length <= Policy.MaxLength.Value;
    }
}
