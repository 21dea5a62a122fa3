/*
 * Marker attribute with no members, applicable only to classes.
 */
namespace Draretix.Desktop.Services.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class ExportableAttribute : Attribute
{
    
}
