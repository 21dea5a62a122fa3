/*
 * Settings holder read and written with System.Text.Json: the startup setting comes in through the
 * JSON constructor and stays read-only, while the other options are settable and start from
 * defaults. UpdateViewModel builds a view model from the startup setting, and UpdateModel writes
 * the view model back into it. UpdateViewModel must run first, or UpdateModel has nothing to
 * apply.
 */
using System;
using System.Text.Json.Serialization;
using Draretix.Core;

namespace Draretix.Desktop.Services.Models
{
    public class DraretixSettingsHolder
    {
        /// <summary>
        /// System.Text.Json calls this constructor when deserializing and matches the
        /// startupSetting parameter to the StartupSetting property by name.
        /// </summary>
        [JsonConstructor]
        public DraretixSettingsHolder(DraretixSetting startupSetting)
        {
            StartupSetting = startupSetting;
        }

        /// <summary>
        /// Null until UpdateViewModel runs; the null-conditional call in UpdateModel then skips the
        /// write-back.
        /// </summary>
        public DraretixSettingViewModel ViewModel { get; set; } = null!;
        
        public CopySetting CopySetting { get; set; } = new();

        public ToolBarSetting ToolBarSetting { get; set; } = new()
        {
            ShowLiveEditInToolBar = true
        };

        public IndicatorThreshHolds IndicatorThreshHolds { get; set; } = new();

        public bool EnableRemoteLogging { get; set; } = true;

        public bool ProxylessCaptureIpv6 { get; set; } = true;

        public string[] ProxylessBypass { get; set; } = Array.Empty<string>();

        public string[] ProxylessProcessAllowlist { get; set; } = Array.Empty<string>();

        public string ProxylessUnsniffedPolicy { get; set; } = "BypassNonHttp";

        public bool ProxylessBlockQuic { get; set; } = true;

        public ExchangeDiffOptions ExchangeDiffOptions { get; set; } = new();

        public ContentParsingSettings ContentParsingSettings { get; set; } = new();

        public McpSetting Mcp { get; set; } = new();

        public OpenMode OpenMode { get; set; }

        public DraretixSetting StartupSetting { get; }

        public bool UseDnsOverHttp { get; set; }

        public UpstreamProxySetting? UpstreamProxy { get; set; }

        public bool DisableAutoUpdate { get; set; }

        public bool ProxylessCapture { get; set; }

        public bool ProxylessCaptureHardcodedDns { get; set; }

        public int SettingsVersion { get; set; } = 0;

        public void UpdateViewModel()
        {
            ViewModel = new DraretixSettingViewModel(this.StartupSetting);
        }

        public void UpdateModel()
        {
            ViewModel?.ApplyToSetting(this.StartupSetting);
        }
    }

    /// <summary>
    /// Because this is a struct, reading ToolBarSetting from the holder gives a copy, so to change
    /// a flag, assign a whole new value back to the property.
    /// </summary>
    public struct ToolBarSetting
    {
        public bool ShowLiveEditInToolBar { get; set; }
    }

    public class IndicatorThreshHolds
    {
        /// <summary>
        /// Two thresholds, 100 and 800 by default.
        /// </summary>
        public int[] ResponseLatency { get; set; } = new[] { 100, 800 };
    }
}
