namespace Draretix
{
    /// <summary>
    /// A label attached to an exchange; two tags with the same value are equal.
    /// </summary>
    public sealed record Tag(string Value)
    {
        public override string ToString() => Value;
    }
}
