/*
 * Pairs a rule action with its long description text.
 */
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules;

public record ActionFullDescription(Draretix.Rules.Action Action, string LongDescription);
