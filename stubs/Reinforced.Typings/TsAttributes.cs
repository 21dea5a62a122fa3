// Stand-in for the Reinforced.Typings package (TypeScript generation attributes), which is not served here.
// Only the attribute types the files use; they carry the settings and generate nothing.
namespace Reinforced.Typings.Attributes;

/// <summary>Leaves the member out of the generated TypeScript.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Enum)]
public sealed class TsIgnoreAttribute : Attribute
{
}

/// <summary>Overrides how the member appears in the generated TypeScript.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class TsPropertyAttribute : Attribute
{
    public string? Name { get; set; }
}
