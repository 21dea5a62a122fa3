/*
 * Immutable record pairing a rule action with its long description.
 */
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules
{
    public record ActionFullDescription(Action Action, string LongDescription);
}
