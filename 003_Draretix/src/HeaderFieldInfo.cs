namespace Draretix
{
    /// <summary>
    /// One header line (name and value) of a request, a response or their trailers.
    /// </summary>
    public class HeaderFieldInfo
    {
        public HeaderFieldInfo()
        {
        }

        public HeaderFieldInfo(ReadOnlyMemory<char> name, ReadOnlyMemory<char> value)
        {
            Name = name;
            Value = value;
        }

        public HeaderFieldInfo(string name, string value)
            : this(name.AsMemory(), value.AsMemory())
        {
        }

        public ReadOnlyMemory<char> Name { get; set; }

        public ReadOnlyMemory<char> Value { get; set; }

        public override string ToString()
        {
            return $"{Name}: {Value}";
        }
    }
}
