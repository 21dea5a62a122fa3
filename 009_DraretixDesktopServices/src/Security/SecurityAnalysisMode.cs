namespace Draretix.Desktop.Services.Security;

/// <summary>
/// When the security analysis runs (persisted by name in settings-security.json).
/// </summary>
public enum SecurityAnalysisMode
{
    /// <summary>No analysis: the index stays empty, deep scans and reports are refused.</summary>
    Off,

    /// <summary>The index follows live updates and rebuilds on bulk changes.</summary>
    Live,

    /// <summary>The index stays empty until a report is asked for.</summary>
    OnDemand,
}
