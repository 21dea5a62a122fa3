namespace Draretix.Desktop.Services.ContextualFilters;

/// <summary>
/// An entry of the quick action menu: what it does, its label and what it carries.
/// </summary>
public record QuickAction(QuickActionType Type, string Label, QuickActionPayload? Payload);
