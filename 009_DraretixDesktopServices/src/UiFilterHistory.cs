/*
 * Tracks back and forward navigation over view filters. The state (current filter, position, list
 * of items) lives in a BehaviorSubject and is fed by the manager's IndexedViewFilter stream: a
 * null index means a newly chosen filter, which drops forward entries and appends, while a
 * non-null index means moving to an existing position. GoBack and GoForward do not edit the
 * history themselves; they ask the manager to apply the neighbouring filter with its index, and
 * the change returns through the subscription into AddFilterHistory. Each public method locks on
 * the instance so state reads and publications do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services
{
    /// <summary>
    /// Takes care of Ui filter history 
    /// </summary>
    public class UiFilterHistory :
        ObservableProvider<FilterHistoryState>
    {
        private readonly ActiveViewFilterManager _activeViewFilterManager;

        protected override BehaviorSubject<FilterHistoryState> Subject { get; }

        public UiFilterHistory(ActiveViewFilterManager activeViewFilterManager)
        {
            _activeViewFilterManager = activeViewFilterManager;

            // Reads the manager's current value synchronously to seed a one-item history at index
            // 0.
            var current = _activeViewFilterManager.IndexedViewFilter.Value.Filter;

            Subject = new BehaviorSubject<FilterHistoryState>(
                new FilterHistoryState(
                    current,
                    0,
                    new List<FilterHistoryItem>
                    {
                        new(current)
                    }));

            _activeViewFilterManager.IndexedViewFilter.Subscribe(s => { AddFilterHistory(s.Filter, s.Index); });
        }

        public void AddFilterHistory(Filter filter, int? providedIndex)
        {
            lock (this)
            {
                var currentState = Subject.Value;

                // A null index never equals the int Index, so new filters always pass; only a
                // navigation echo for the position already shown is ignored.
                if (currentState.Index == providedIndex)
                    return;

                // history items

                var targetHistory = currentState.HistoryItems.ToList();

                if (providedIndex == null) {
                    // Keeps items up to and including the current position, discarding forward
                    // history; with [A, B, C] at index 1, choosing D gives [A, B, D] at index 2.
                    targetHistory = targetHistory.Slice(0, currentState.Index + 1);
                    targetHistory.Add(new FilterHistoryItem(filter));

                    Subject.OnNext(new FilterHistoryState(filter, targetHistory.Count - 1, targetHistory));
                    return;
                }

                // Navigation keeps the list and only moves the position; the filter passed in
                // becomes Current.
                var index = providedIndex.Value;

                Subject.OnNext(new FilterHistoryState(filter, index, targetHistory));
            }
        }

        public void GoBack()
        {
            lock (this)
            {
                var currentState = Subject.Value;

                var target = currentState.Previous;

                if (target == null)
                    return;

                // C# locks are reentrant on one thread, so if the manager emits synchronously, the
                // resulting AddFilterHistory call enters the same lock without blocking.
                _activeViewFilterManager.UpdateViewFilter(target, currentState.Index - 1);
            }
        }

        public void GoForward()
        {
            lock (this)
            {
                var currentState = Subject.Value;

                var target = currentState.Next;

                if (target == null)
                    return;

                _activeViewFilterManager.UpdateViewFilter(target, currentState.Index + 1);
            }
        }

        public void Reset()
        {
            lock (this)
            {
                // Collapses the history to the manager's current filter at index 0, dropping all
                // back and forward entries.
                var current = _activeViewFilterManager.Current.Filter;

                Subject.OnNext(
                    new FilterHistoryState(
                        current,
                        0,
                        new List<FilterHistoryItem>{new(current)}));
            }
        }
    }

    /// <summary>
    /// Represent the state of the filter
    /// </summary>
    public class FilterHistoryState
    {
        public FilterHistoryState(
            Filter current,
            int index,
            List<FilterHistoryItem> historyItems)
        {
            Current = current;
            Index = index;
            HistoryItems = historyItems;
        }

        public Filter Current { get; }

        public int Index { get; }

        /// <summary>
        /// Null at index 0, which GoBack treats as nothing to do.
        /// </summary>
        public Filter? Previous
        {
            get
            {
                if (!CanGoBack)
                    return null;

                return HistoryItems[Index - 1].Filter;
            }
        }

        public Filter? Next
        {
            get
            {
                if (!CanGoForward)
                    return null;

                return HistoryItems[Index + 1].Filter;
            }
        }

        public bool CanGoBack => Index > 0;

        /// <summary>
        /// With a single item both CanGoBack and CanGoForward are false.
        /// </summary>
        public bool CanGoForward => Index < HistoryItems.Count - 1;

        public List<FilterHistoryItem> HistoryItems { get; }
    }


    public class FilterHistoryItem
    {
        public FilterHistoryItem(Filter filter)
        {
            Filter = filter;
        }

        public Filter  Filter { get; }
    }
}
