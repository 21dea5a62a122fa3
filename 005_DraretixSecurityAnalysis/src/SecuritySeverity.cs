/*
 * Severities in ascending order, so numeric comparison ranks Info lowest and High highest.
 */
namespace Draretix.SecurityAnalysis;

public enum SecuritySeverity
{
    Info,
    Low,
    Medium,
    High
}
