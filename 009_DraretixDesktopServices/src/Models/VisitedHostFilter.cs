/*
 * Immutable record pairing a host name with a Filter and a count.
 */
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services.Models;

public record VisitedHostFilter(string HostName, Filter Filter, int Count);
