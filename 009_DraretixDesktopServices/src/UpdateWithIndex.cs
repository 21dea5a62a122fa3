/*
 * Immutable record pairing a Filter with an optional, nullable index.
 */
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services;

public record UpdateWithIndex(Filter Filter, int? Index);
