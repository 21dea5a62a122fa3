/*
 * Merges thirteen observable sources into one UiState through CombineLatest, so nothing is
 * produced until every source has emitted at least once, and afterwards any source change rebuilds
 * the whole state. Each state adds the default toolbar filters, the file statistic and a
 * certificate trust check. Results are throttled, stored in a BehaviorSubject and forwarded
 * through ForwardMessageManager. Observable hides the subject's initial null, so GetUiState waits
 * until the first real state exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Draretix.Certificates;
using Draretix.Desktop.Services.Auth;
using Draretix.Desktop.Services.Clipboard;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.Ui;
using Draretix.Core.Breakpoints;
using Draretix.Rules;
using Draretix.Rules.Actions;

namespace Draretix.Desktop.Services
{
    public class UiStateManager
    {
        private readonly IObservable<UiState> _state;

        private readonly BehaviorSubject<UiState?>
            _stateObservable = new(null);

        public UiStateManager(
            IObservable<FileState> fileState,
            IObservable<ProxyState> proxyState,
            IObservable<DraretixSettingsHolder> settingHolder,
            IObservable<SystemProxyState> systemProxySate,
            IObservable<ProxylessTunnelState> proxylessTunnelState,
            IObservable<ViewFilter> viewFilter,
            IObservable<TemplateToolBarFilterModel> templateToolBarFilterModel,
            IObservable<List<Rule>> activeRulesObservable,
            IObservable<LastOpenFileState> lastOpenFileStateObservable,
            IObservable<BreakPointState> breakPointStateObservable,
            IObservable<Identity> identityObservable,
            ForwardMessageManager forwardMessageManager,
            ToolBarFilterProvider toolBarFilterProvider,

            FileStatisticProvider fileStatisticProvider,
            UiFilterHistory filterHistory,
            ClipboardStateWatcher clipboardStateWatcher,
            CertificateAuthorityManager certificateAuthorityManager
        )
        {
            _state = System.Reactive.Linq.Observable.CombineLatest(fileState, proxyState,
                settingHolder, systemProxySate, proxylessTunnelState, viewFilter,
                templateToolBarFilterModel,
                activeRulesObservable, lastOpenFileStateObservable,
                breakPointStateObservable, identityObservable,
                filterHistory.ProvidedObservable,
                clipboardStateWatcher.CanPasteState,
                (f, p, s, sp, pt, v, tt, aro, lop, bs, id, fh, cp) => {
                    // Copied into a fresh list on every rebuild, so each UiState has its own list
                    // object.
                    var predefinedArgs = toolBarFilterProvider.GetDefault();

                    var toolBarFilters = predefinedArgs.ToList();

                    var isCertificateTrusted = false;

                    // Any failure while checking trust leaves the flag false, so a bad or missing
                    // certificate shows as not installed instead of breaking the state stream.
                    try {
                        isCertificateTrusted = SystemTrustVerifier.IsTrustedBySystem(
                            s.StartupSetting.CaCertificate.GetX509Certificate(),
                            certificateAuthorityManager);
                    } catch (Exception) {
                        // - Swallowed
                    }

                    return new UiState(
                        f, p, s, sp, v, toolBarFilters, tt,
                        aro.Where(r => r.Action.GetType() != typeof(BreakPointAction)).ToList(),
                        lop, bs, id, fh, cp, pt) {
                        // Read from the provider at combine time rather than being a source, so a
                        // statistic change alone does not trigger a new state.
                        FileStatistic = fileStatisticProvider.Current,
                        IsCertificateInstalled = isCertificateTrusted
                    };
                });

            Observable = _stateObservable
                .AsObservable()
                .Where(s => s != null)
                .Select(s => (UiState) s);

            // Throttle emits only after 15 ms without a newer state, so a burst of source changes
            // yields one state; the subject is updated before the state is forwarded.
            _state
                .Throttle(TimeSpan.FromMilliseconds(15))
                .Do(uiState => { _stateObservable.OnNext(uiState); })
                .Do(uiState => forwardMessageManager.Send(uiState)).Subscribe();
        }

        public IObservable<UiState> Observable { get; }

        public async Task<UiState> GetUiState()
        {
            // Because the subject replays its latest value, this returns immediately once a state
            // exists and otherwise waits for the first one.
            return await Observable.FirstAsync();
        }
    }
}
