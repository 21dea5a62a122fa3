/*
 * Outcome of starting an application: whether it started, with an optional message.
 */
namespace Draretix.Desktop.Launcher;

public record HookableApplicationExecutionResult(bool Success, string? Message);
