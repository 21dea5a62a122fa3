/*
 * Wraps one error text in an immutable object whose message is set only at construction.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Draretix.Desktop.Services
{
    public class DesktopErrorMessage
    {
        public DesktopErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
