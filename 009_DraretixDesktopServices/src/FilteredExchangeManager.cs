/*
 * Keeps the set of exchange ids that pass the active view filter, recomputing it whenever the
 * loaded file, the filter or the archive reader changes. A null state means the filter is empty
 * and nothing is filtered out. Each new non-null state is also queued on ForwardMessageManager.
 * OnExchangeAdded extends the current set as single exchanges arrive, without rebuilding it.
 */
using System;
using System.Linq;
using Draretix.Desktop.Services.Models;
using System.Reactive.Linq;
using System.Reactive.Subjects;   
using Draretix.Core;
using Draretix.Readers;

namespace Draretix.Desktop.Services
{
    public class FilteredExchangeManager : ObservableProvider<FilteredExchangeState>
    {
        /// <summary>
        /// Used only by OnExchangeAdded, to read the filter in force when a single exchange
        /// arrives.
        /// </summary>
        private readonly ActiveViewFilterManager _activeViewFilterManager;

        protected override BehaviorSubject<FilteredExchangeState?> Subject { get; } = new(null);
        
        public FilteredExchangeManager(
            IObservable<FileState> fileStateObservable,
            IObservable<ViewFilter> viewFilterObservable,
            ActiveViewFilterManager activeViewFilterManager,
            IObservable<IArchiveReader> archiveReaderObservable, 
            ForwardMessageManager forwardMessageManager)
        {
            _activeViewFilterManager = activeViewFilterManager;

            // Each file state is mapped to the first value of its content operation. Concat
            // resolves them one after another in arrival order. CombineLatest emits only after the
            // trunk state, the filter and the archive reader have each produced at least one
            // value.
            _ = fileStateObservable.Select(fileState => Observable.FromAsync(async () => await fileState.ContentOperation.Observable.FirstAsync()))
                .Concat()
                .CombineLatest(viewFilterObservable, archiveReaderObservable, 
                    (trunkState, viewFilter, archiveReader) =>
                    {
                        // An empty filter yields null rather than a state listing every id.
                        if (viewFilter.Empty)
                            return null;

                        // Each exchange is tested against an authority built from its original
                        // known host and port plus its own Secure flag, together with the original
                        // exchange and the archive reader.
                        var matchingIds = trunkState.Exchanges.Where(
                                                e => viewFilter.Apply(new Authority(e.ExchangeInfo.Original.KnownAuthority, e.ExchangeInfo.Original.KnownPort, e.ExchangeInfo.Secure), 
                                                    e.ExchangeInfo.Original, 
                                                    archiveReader))
                                            .Select(s => s.Id);
                        
                       return new FilteredExchangeState(
                           matchingIds
                        );
                    }
                )
                .DistinctUntilChanged()
                .Do(v => Subject.OnNext(v)).Do(v =>
                {
                    if (v != null)
                        forwardMessageManager.Send(v);

                }).Subscribe();

        }

        /// <summary>
        /// Has no effect while the current state is null, meaning no filter is active. A matching
        /// id is added to the existing state's Exchanges in place, and no new value is pushed to
        /// subscribers.
        /// </summary>
        public void OnExchangeAdded(ExchangeInfo exchange, IArchiveReader archiveReader)
        {
            var viewFilter = _activeViewFilterManager.Current;
            
            var exchangeSubject = this.Subject.Value;
            
            if (exchangeSubject != null && viewFilter.Apply(new Authority(exchange.KnownAuthority, exchange.KnownPort, exchange.Secure), exchange, archiveReader))
                exchangeSubject.Exchanges.Add(exchange.Id);
        }
    }
}
