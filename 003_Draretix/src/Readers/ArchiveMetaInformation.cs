namespace Draretix.Readers
{
    /// <summary>
    /// Archive-level information: free key/value properties set through
    /// DirectoryArchiveWriter.UpdateProperty.
    /// </summary>
    public class ArchiveMetaInformation
    {
        public Dictionary<string, string> Properties { get; set; } = new();
    }
}
