/*
 * Named properties stored in the open capture's archive.
 */
using System;
using System.Threading.Tasks;

namespace Draretix.Desktop.Services.Security;

public interface ISecurityArchiveProperties
{
    /// <summary>Fires when another capture is opened.</summary>
    IObservable<object> FileChanged { get; }

    /// <summary>The property's value; null when absent.</summary>
    Task<string?> ReadAsync(string key);

    /// <summary>Writes the property (null removes it); true when the stored value changed.</summary>
    Task<bool> WriteAsync(string key, string? value);
}
