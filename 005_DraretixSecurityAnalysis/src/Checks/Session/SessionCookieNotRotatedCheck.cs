/*
 * Detects session fixation by remembering, per host, the hashed values of session-like cookies
 * that a client presented on a sign-in request and that the response did not replace. It reports
 * when a later request to that host still presents the same value. Observe sends sign-in exchanges
 * to ObserveSignIn, which builds the per-host baseline, and sends other exchanges to ObserveLater
 * only when their host has a baseline. Exchange ids order the steps: only exchanges with a higher
 * id than the sign-in are compared, and each baseline entry is reported on at most one exchange.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Session;

/// <summary>
/// A session cookie keeps the same value before and after the request that looks like a sign-in.
/// </summary>
/// <remarks>
/// Session fixation. The identifier given to an anonymous visitor becoming the signed-in session means
/// that anyone who planted or learned it beforehand is signed in as soon as the victim is.
/// </remarks>
public sealed class SessionCookieNotRotatedCheck : SessionSecurityCheck<SessionCookieNotRotatedCheck.State>
{
    private const int MinimumValueLength = 8;

    private static readonly string[] SignInWords =
        { "login", "signin", "sign-in", "sign_in", "logon", "authenticate" };

    public sealed class State
    {
        public Dictionary<string, List<KeptCookie>> ByHost { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ReportedOnExchangeId stays 0 until a later request repeats the value; it then holds the id
    /// of the one exchange that reports it.
    /// </summary>
    public readonly record struct KeptCookie(
        string Name,
        ulong  ValueHash,
        int    SignInExchangeId,
        int    ReportedOnExchangeId = 0);

    public override SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-COOKIE-006",
        "Session cookie not renewed at sign-in",
        SecurityCheckCategory.Cookie,
        SecuritySeverity.Low,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders | SecurityCheckNeeds.Session)
    {
        Description =
            "The session cookie had the same value before and after what looks like a sign-in. If the " +
            "identifier issued to an anonymous visitor becomes the signed-in session, someone who planted " +
            "or learned it beforehand is signed in too (session fixation).",
        Remediation =
            "Issue a new session identifier when the user signs in and invalidate the previous one. Most " +
            "frameworks have a call for it (regenerate or rotate the session).",
        Cwe              = "CWE-384",
        DocumentationUrl = "https://owasp.org/www-community/attacks/Session_fixation"
    };

    protected override void Observe(ExchangeView exchange, State state, FindingSink sink)
    {
        var signIn = IsSignIn(exchange);

        // Exchanges that are not sign-ins and that hit a host with no baseline are ignored before
        // any cookie is read.
        if (!signIn && (state.ByHost.Count == 0 || !state.ByHost.ContainsKey(exchange.Host)))
            return;

        if (signIn)
        {
            ObserveSignIn(exchange, state);
        }
        else
        {
            ObserveLater(exchange, state.ByHost[exchange.Host], sink);
        }
    }

    private static void ObserveSignIn(ExchangeView exchange, State state)
    {
        state.ByHost.TryGetValue(exchange.Host, out var kept);

        foreach (var cookie in exchange.RequestCookies)
        {
            var name = cookie.Name.Span;

            if (cookie.Value.Length < MinimumValueLength)
                continue;

            if (!CookieNames.IsSessionLike(name))
                continue;
            
            var existingIndex = IndexOf(kept, name);

            if (IsReplaced(exchange, cookie))
            {
                // The server issued a replacement at this very response: that is the rotation we hoped for.
                if (existingIndex >= 0)
                    kept!.RemoveAt(existingIndex);

                continue;
            }

            var fresh = new KeptCookie(name.ToString(), SecretHash.Compute(cookie.Value.Span),
                exchange.Exchange.Id);

            if (existingIndex >= 0)
            {
                // If the same sign-in exchange presents an identical cookie again, nothing
                // changes. Otherwise, for instance after a second sign-in, the new entry replaces
                // the old one and resets ReportedOnExchangeId to 0, so the baseline follows the
                // latest sign-in.
                if (kept![existingIndex].SignInExchangeId == fresh.SignInExchangeId)
                {
                    if(kept[existingIndex].ValueHash == fresh.ValueHash)
                        continue;
                }

                kept[existingIndex] = fresh; 
            }
            else
            {
                // The host's list is created only when the first cookie needs keeping.
                kept ??= state.ByHost[exchange.Host] = new List<KeptCookie>(1);
                kept.Add(fresh);
            }
        }
    }

    private void ObserveLater(ExchangeView exchange, List<KeptCookie>? kept, FindingSink sink)
    {
        foreach (var cookie in exchange.RequestCookies)
        {
            var index = IndexOf(kept, cookie.Name.Span);

            if (index < 0)
                continue;

            var entry = kept![index];

            // Requests up to and including the sign-in itself are never compared against its
            // baseline.
            if (exchange.Exchange.Id <= entry.SignInExchangeId)
                continue;

            if (SecretHash.Compute(cookie.Value.Span) != entry.ValueHash)
            {
                // The value changed without a response rotating it: the client chose its own presented identifier.
                if (entry.ReportedOnExchangeId == 0)
                    kept.RemoveAt(index);

                continue;
            }

            // For example, a sign-in at exchange 12 keeps SID. Exchange 15 presents the same SID,
            // so the entry gets ReportedOnExchangeId 15 and is reported. Exchange 18 presenting it
            // again is silent, because 18 differs from 15.
            if (entry.ReportedOnExchangeId == 0)
                kept[index] = entry = entry with { ReportedOnExchangeId = exchange.Exchange.Id };

            // Report once, on the first request that still carries it, not on every one after.

            if (entry.ReportedOnExchangeId != exchange.Exchange.Id)
                continue;

            sink.Report(this, FindingEvidence
                .RequestHeader("cookie", cookie.Pair, EvidenceRedaction.CookieValue)
                .WithNote($"same value as before the sign-in of exchange {entry.SignInExchangeId}"), cookie.Name);
        }
    }

    /// <summary>
    /// A sign-in is a POST answered with 200 to 399 whose path, with the query removed, contains
    /// one of SignInWords anywhere, ignoring case. "/Account/SignIn?next=/" matches through
    /// "signin", and so does any path that merely contains such a word, such as "/login-help".
    /// </summary>
    private static bool IsSignIn(ExchangeView exchange)
    {
        if (!exchange.IsMethod("POST"))
            return false;
        
        if (exchange.StatusCode is < 200 or > 399)
            return false;

        var path = exchange.PathAndQuery.Span;
        var q    = path.IndexOf('?');

        if (q >= 0)
            path = path[..q];

        foreach (var word in SignInWords)
        {
            if (path.Contains(word, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A cookie counts as replaced when a Set-Cookie with exactly the same name deletes it or sets
    /// a different value; re-sending the same value does not count.
    /// </summary>
    private static bool IsReplaced(ExchangeView exchange, RequestCookie cookie)
    {
        foreach (var setCookie in exchange.SetCookies)
        {
            if (!setCookie.Name.Span.Equals(cookie.Name.Span, StringComparison.Ordinal))
                continue;

            if (!setCookie.IsDeletion && setCookie.Value.Span.Equals(cookie.Value.Span, StringComparison.Ordinal))
                continue;
            
            return true;
        }

        return false;
    }

    /// <summary>
    /// Searches the list in order, matching names exactly; a host without a list yields -1.
    /// </summary>
    private static int IndexOf(List<KeptCookie>? kept, ReadOnlySpan<char> name)
    {
        if (kept == null)
            return -1;

        for (int i = 0; i < kept.Count; i++)
        {
            if (name.Equals(kept[i].Name.AsSpan(), StringComparison.Ordinal))
                return i;
        }

        return -1;
    }
}
