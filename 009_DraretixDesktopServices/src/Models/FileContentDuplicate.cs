/*
 * Wraps a list of integer identifiers; the constructor stores the very list passed in, not a copy.
 */
using System.Collections.Generic;

namespace Draretix.Desktop.Services.Models
{
    public class FileContentDuplicate
    {
        public FileContentDuplicate(List<int> identifiers)
        {
            Identifiers = identifiers;
        }

        public List<int> Identifiers { get; }
    }
}
