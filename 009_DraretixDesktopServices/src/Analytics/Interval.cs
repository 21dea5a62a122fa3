/*
 * Start and end of one latency window, merged when windows overlap.
 */
namespace Draretix.Desktop.Services.Analytics;

record Interval(DateTime Start, DateTime End);
