/*
 * One session object holds a state object for each session check, keyed by the check instance and
 * created on first use. SessionSecurityCheck fetches its own state on each exchange and passes it
 * to Observe, so the state lasts across all exchanges analyzed with the same session, and nothing
 * runs without one.
 */
namespace Draretix.SecurityAnalysis;

using System.Collections.Generic;

/// <summary>
/// State kept by the session-level checks across the exchanges of one run, one state object per check.
/// </summary>
public sealed class SecuritySession
{
    private readonly Dictionary<ISecurityCheck, object> _states = new();

    /// <summary>
    /// The first call for a check creates a new TState; later calls cast the stored object back, so
    /// one check must always ask with the same TState.
    /// </summary>
    internal TState GetState<TState>(ISecurityCheck check) where TState : class, new()
    {
        if (_states.TryGetValue(check, out var state))
            return (TState)state;

        var newState = new TState();
        _states[check] = newState;
        return newState;
    }
}

/// <summary>
/// A check observing one exchange at a time but keeping a per-session memory. Without a session object
/// these checks are skipped (they have nothing to correlate).
/// </summary>
public abstract class SessionSecurityCheck<TState> : ISecurityCheck
    where TState : class, new()
{
    public abstract SecurityCheckDescriptor Descriptor { get; }

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (exchange.Session == null)
            return;

        // The check instance itself is the key, so two instances of the same class keep separate
        // state.
        Observe(exchange, exchange.Session.GetState<TState>(this), sink);
    }

    protected abstract void Observe(ExchangeView exchange, TState state, FindingSink sink);
}
