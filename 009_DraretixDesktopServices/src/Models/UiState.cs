/*
 * Bundles one view of the application state. The constructor stores fourteen values as given, and
 * FileStatistic and IsCertificateInstalled can be set only in an object initializer at creation.
 * No property can be reassigned afterwards, but the two lists are kept by reference, so their
 * contents can still change.
 */
using System.Collections.Generic;
using Draretix.Core.Breakpoints;
using Draretix.Desktop.Services.Auth;
using Draretix.Desktop.Services.Ui;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Models
{
    /// <summary>
    /// One snapshot of everything the UI shows.
    /// </summary>
    public class UiState
    {
        /// <summary>
        /// Applies no defaults and no checks: null arguments are stored as they are, despite the
        /// non-nullable parameter types.
        /// </summary>
        public UiState(FileState fileState, ProxyState proxyState, DraretixSettingsHolder settingsHolder,
            SystemProxyState systemProxyState, ViewFilter viewFilter, List<ToolBarFilter> toolBarFilters,
            TemplateToolBarFilterModel templateToolBarFilterModel, List<Rule> activeRules,
            LastOpenFileState lastOpenFileState, BreakPointState breakPointState, Identity identity,
            FilterHistoryState filterHistory, bool canPaste, ProxylessTunnelState proxylessTunnelState)
        {
            FileState = fileState;
            ProxyState = proxyState;
            SettingsHolder = settingsHolder;
            SystemProxyState = systemProxyState;
            ViewFilter = viewFilter;
            ToolBarFilters = toolBarFilters;
            TemplateToolBarFilterModel = templateToolBarFilterModel;
            ActiveRules = activeRules;
            LastOpenFileState = lastOpenFileState;
            BreakPointState = breakPointState;
            Identity = identity;
            FilterHistory = filterHistory;
            CanPaste = canPaste;
            ProxylessTunnelState = proxylessTunnelState;
        }

        public FileState FileState { get; }

        public ProxyState ProxyState { get; }

        public DraretixSettingsHolder SettingsHolder { get; }

        public SystemProxyState SystemProxyState { get; }

        public ViewFilter ViewFilter { get; }

        public List<ToolBarFilter> ToolBarFilters { get; }

        public TemplateToolBarFilterModel TemplateToolBarFilterModel { get; }

        public List<Rule> ActiveRules { get; }

        public LastOpenFileState LastOpenFileState { get; }

        public BreakPointState BreakPointState { get; }

        public Identity Identity { get; }

        public FilterHistoryState FilterHistory { get; }

        public bool CanPaste { get; }

        public ProxylessTunnelState ProxylessTunnelState { get; }

        /// <summary>
        /// Null unless the creator sets it in an initializer.
        /// </summary>
        public FileStatistic? FileStatistic { get; init; }

        /// <summary>
        /// False unless the creator sets it in an initializer.
        /// </summary>
        public bool IsCertificateInstalled { get; init; }
    }
}
