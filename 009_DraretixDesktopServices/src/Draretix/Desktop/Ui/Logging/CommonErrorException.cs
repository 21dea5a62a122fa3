/*
 * Exception type that carries only a message, passed to the base Exception.
 */
using System;

namespace Draretix.Desktop.Ui.Logging;

public class CommonErrorException : Exception
{
    public CommonErrorException(string message) : base(message)
    {
    }
}
