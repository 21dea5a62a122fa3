/*
 * Kinds of quick action; the converter writes them to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.ContextualFilters;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum QuickActionType
{
    BackendCall,
    ClientOperation,
    Filter,
    Action,
    HookableApplication
}
