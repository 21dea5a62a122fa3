/*
 * Exposes a subclass's BehaviorSubject as IObservable, so subscribers receive its current value.
 */
using System.Reactive.Subjects;

namespace Draretix.Desktop.Services;

public abstract class ObservableProvider<T>
{
    protected abstract BehaviorSubject<T> Subject { get; }

    public virtual IObservable<T> ProvidedObservable => Subject;
}
