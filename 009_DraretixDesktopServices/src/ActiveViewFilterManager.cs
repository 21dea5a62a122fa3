using System.Reactive.Linq;
using System.Reactive.Subjects;
using Draretix.Rules.Filters;

namespace Draretix.Desktop.Services;

/// <summary>
/// Holds the current view filter with its position in the filter history and publishes each change.
/// </summary>
public class ActiveViewFilterManager : ObservableProvider<ViewFilter>
{
    public ActiveViewFilterManager()
    {
        IndexedViewFilter = new BehaviorSubject<UpdateWithIndex>(new UpdateWithIndex(AnyFilter.Default, null));
        Subject = new BehaviorSubject<ViewFilter>(new ViewFilter(AnyFilter.Default));
    }

    protected override BehaviorSubject<ViewFilter> Subject { get; }

    public BehaviorSubject<UpdateWithIndex> IndexedViewFilter { get; }

    public ViewFilter Current => Subject.Value;

    public void UpdateViewFilter(Filter filter, int? index)
    {
        Subject.OnNext(new ViewFilter(filter));
        IndexedViewFilter.OnNext(new UpdateWithIndex(filter, index));
    }
}
