using Draretix.Readers;

namespace Draretix.Formatters;

/// <summary>
/// Opens a reader on the archive currently shown.
/// </summary>
public interface IArchiveReaderProvider
{
    Task<IArchiveReader?> Get();
}
