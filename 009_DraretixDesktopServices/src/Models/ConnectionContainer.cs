/*
 * Wraps a ConnectionInfo and reads its Id once, in the constructor, exposing both through
 * read-only properties.
 */
using Draretix.Core;

namespace Draretix.Desktop.Services.Models
{
    public class ConnectionContainer
    {
        public ConnectionContainer(ConnectionInfo connectionInfo)
        {
            ConnectionInfo = connectionInfo;
            Id = connectionInfo.Id;
        }

        public int Id { get; }
        public ConnectionInfo ConnectionInfo { get; }
    }
}
