namespace Draretix
{
    /// <summary>
    /// The client application an exchange came from, as shown to the user.
    /// </summary>
    public sealed record Agent(int Id, string FriendlyName);
}
