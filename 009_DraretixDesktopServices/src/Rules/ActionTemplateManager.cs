using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules;

/// <summary>
/// Describes the rule action types, keyed by type name (the typeKind of the rule files): a
/// default instance with the long description from its ActionMetadataAttribute.
/// </summary>
public class ActionTemplateManager
{
    private readonly Dictionary<string, TypeAction> _typeActions;

    public ActionTemplateManager()
    {
        _typeActions = typeof(Draretix.Rules.Action).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(Draretix.Rules.Action).IsAssignableFrom(t))
            .Select(t => (Type: t, Metadata: t.GetCustomAttribute<ActionMetadataAttribute>()))
            .Where(t => t.Metadata != null)
            .ToDictionary(t => t.Type.Name, t => new TypeAction(t.Type, t.Metadata!), StringComparer.OrdinalIgnoreCase);
    }

    public bool TryGetDescription(string typeKind, [NotNullWhen(true)] out ActionFullDescription? description)
    {
        description = null;

        if (!_typeActions.TryGetValue(typeKind, out var typeAction))
            return false;

        // The template instance comes from the shortest public constructor, its strings empty and other values at their defaults.
        var parameters = typeAction.Type.GetConstructors().MinBy(c => c.GetParameters().Length)!.GetParameters()
            .Select(p => p.ParameterType == typeof(string) ? "" : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);

        if (Activator.CreateInstance(typeAction.Type, parameters.ToArray()) is not Draretix.Rules.Action action)
            return false;

        description = new ActionFullDescription(action, typeAction.Metadata.LongDescription);

        return true;
    }
}
