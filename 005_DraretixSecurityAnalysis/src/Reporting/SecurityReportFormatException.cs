/*
 * Thrown for reports that cannot be used, such as a new-only report given as a baseline.
 */
using System;

namespace Draretix.SecurityAnalysis.Reporting;

/// <summary>
///  The report cannot be exported or read back in the expected schema version.
/// </summary>
public sealed class SecurityReportFormatException : Exception
{
    public SecurityReportFormatException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
