/*
 * Returns the default value of a type known only at run time.
 */
namespace Draretix.Desktop.Services.Filters;

internal static class ReflectionHelper
{
    public static object GetDefault(Type t)
    {
        // Closes the generic method over t and calls it: null for reference types, a zeroed value
        // otherwise.
        return typeof(ReflectionHelper)
                               .GetMethod(nameof(GetDefaultGeneric))?.MakeGenericMethod(t)
                               .Invoke(null, null);
    }

    public static T GetDefaultGeneric<T>()
    {
        return default;
    }
}
