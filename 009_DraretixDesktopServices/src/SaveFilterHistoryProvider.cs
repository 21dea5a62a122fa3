/*
 * Keeps an observable history of saved filters that starts empty, and pushes each non-null
 * SaveFilter from incoming settings onto it.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Draretix.Desktop.Services.Models;

namespace Draretix.Desktop.Services
{
    public class SaveFilterHistoryProvider : ObservableProvider<SaveFilterHistory>
    {
        protected override BehaviorSubject<SaveFilterHistory> Subject { get; } =
            new BehaviorSubject<SaveFilterHistory>(new SaveFilterHistory(new List<Draretix.Rules.Filters.Filter>()));

        public SaveFilterHistoryProvider(IObservable<DraretixSettingsHolder> settingHolder)
        {
            // Subscribe with no handlers keeps the Do step running, so the history Push returns is
            // emitted for every settings value.
            settingHolder
                .Select(t => t.StartupSetting.SaveFilter)
                .Where(t => t != null)
                .Do(t => Subject.OnNext(Subject.Value.Push(t!)))
                .Subscribe();
        }
    }
}
