/*
 * An exception whose message can be read as a fresh DesktopErrorMessage on each access.
 */
using System;

namespace Draretix.Desktop.Services
{
    public class DesktopException : Exception
    {
        public DesktopException(string message) : base(message)
        {
        }

        public DesktopErrorMessage DesktopMessage => new DesktopErrorMessage(base.Message);
    }
}
