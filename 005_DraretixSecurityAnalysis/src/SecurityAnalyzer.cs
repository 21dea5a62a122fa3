/*
 * Disabled check ids are removed and the remaining checks are split once into three phases by
 * their descriptor's needs: eager, session and body. Analyze runs eager checks, then session
 * checks when a session is given, then body checks when bodies are given, all between one
 * sink.Begin and sink.End. AnalyzeBodies is the later pass for bodies that arrive after the
 * exchange: it runs only the body checks, so Analyze must have been called without bodies for
 * those checks to run exactly once. Each check runs inside its own try/catch, so one failure
 * neither stops the others nor escapes to the caller.
 */
namespace Draretix.SecurityAnalysis;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Runs the security checks over one exchange, reporting findings into a <see cref="FindingSink"/>.
///
/// Byte-less checks run first ; checks that declared they need the bodies run when the bodies are available.
/// Both phases work from the same <see cref="ExchangeInfo"/>, in live mode and in offline replay alike.
/// </summary>
public sealed class SecurityAnalyzer
{
    private readonly ISecurityCheck[] _eagerChecks;

    private readonly ISecurityCheck[] _bodyChecks;

    private readonly ISecurityCheck[] _sessionChecks;

    private readonly FindingPolicy _policy;

    public SecurityAnalyzer(SecurityAnalysisOptions? options = null, IReadOnlyList<ISecurityCheck>? checks = null)
    {
        Options = options ?? SecurityAnalysisOptions.Default;
        _policy = new FindingPolicy(Options);

        // Disabled ids match regardless of case, like the mute lookup in FindingPolicy.
        var disabled = new HashSet<string>(Options.DisabledChecks, StringComparer.OrdinalIgnoreCase);

        var active = (checks ?? SecurityCheckCatalog.All)
            .Where(c => !disabled.Contains(c.Descriptor.Id))
            .ToArray();

        // Eager checks need neither body nor session, so they can run as soon as headers and
        // connection data exist.
        _eagerChecks = active.Where(c => !c.Descriptor.NeedsBody && !c.Descriptor.NeedsSession).ToArray();
        // A check that needs both body and session lands only here, so it runs whenever bodies are
        // given, whether or not a session is.
        _bodyChecks = active.Where(c => c.Descriptor.NeedsBody).ToArray();
        // Session checks that also need a body are excluded here, so no check can sit in two
        // phases and report twice.
        _sessionChecks = active.Where(c => c.Descriptor.NeedsSession && !c.Descriptor.NeedsBody).ToArray();

        ActiveChecks = active;
    }

    public SecurityAnalysisOptions Options { get; }

    public IReadOnlyList<ISecurityCheck> ActiveChecks { get; }

    /// <summary>Whole capture in one pass : offline replay and fully buffered exchanges.</summary>
    public void Analyze(ExchangeInfo exchange, ConnectionInfo? connection, FindingSink sink,
        SecuritySession? session = null, ExchangeBodies? bodies = null)
    {
        // The view carries exchange, connection, options and policy to every check; Session and
        // Bodies stay null when not given, and the checks read that as absent.
        var view = new ExchangeView(exchange, connection, Options)
        {
            Session   = session,
            Policy    = _policy,
            Bodies    = bodies,
        };

        // Begin gets the policy so the sink can apply mutes and scope; End sits in finally so the
        // sink is always closed, even if Begin's bracket is left by an exception.
        sink.Begin(view, _policy);

        try
        {
            Run(_eagerChecks, view, sink);

            if (session != null)
                Run(_sessionChecks, view, sink);

            if (bodies != null)
                Run(_bodyChecks, view, sink);
        }
        finally
        {
            sink.End();
        }
    }

    /// <summary>
    /// The bodies of the exchange are available : run only the checks needing them, so the checks that already
    /// ran do not report the same findings twice.
    /// </summary>
    public void AnalyzeBodies(ExchangeInfo exchange, ConnectionInfo? connection, FindingSink sink, ExchangeBodies bodies,
        SecuritySession? session = null)
    {
        // Returns before Begin, so when no body check is active the sink sees no Begin or End at
        // all.
        if (_bodyChecks.Length == 0)
            return;

        // A check that needs both bodies and a session runs only in this pass, so it gets the
        // session here; without one it skips its work.
        var view = new ExchangeView(exchange, connection, Options)
        {
            Session = session,
            Policy = _policy,
            Bodies = bodies,
        };

        sink.Begin(view, _policy);

        try
        {
            Run(_bodyChecks, view, sink);
        }
        finally
        {
            sink.End();
        }
    }

    /// <summary>Convenience for callers and tests that only want the findings of one exchange.</summary>
    public IReadOnlyList<SecurityFinding> Analyze(ExchangeInfo exchange, ConnectionInfo? connection, ExchangeBodies? bodies = null)
    {
        // A fresh sink and no session: only eager checks and, when bodies are passed, body checks
        // produce findings.
        var sink = new FindingSink();
        Analyze(exchange, connection, sink, bodies: bodies);
        return sink.Findings;
    }

    /// <summary>True when this host/check/value is muted. Keys are compared as given : callers that deal in URLs pass normalized ones.</summary>
    public bool IsMuted(string host, string checkId, ReadOnlySpan<char> key) => _policy.IsMuted(host, checkId, key);

    /// <summary>True when the host is part of the analysis scope (always true when no scope is defined).</summary>
    public bool IsInScope(string host) => _policy.IsInScope(host);

    /// <summary>
    /// Checks run in the order of their array, which keeps the catalog order inside each phase.
    /// </summary>
    private static void Run(ISecurityCheck[] checks, ExchangeView view, FindingSink sink)
    {
        foreach (var check in checks)
        {
            try
            {
                check.Inspect(view, sink);
            }
            catch (Exception exception)
            {
                // A check must never break the proxying pipeline : failures are recorded, not propagated.
                sink.ReportFailure(check, view.Exchange.Id, exception);
            }
        }
    }
}
