/*
 * Reports each Authorization header and each session-like cookie on a request whose Secure flag is
 * false. Loopback hosts and CONNECT requests are left out. Every report passes a capture key: the
 * fixed 'authorization' text, or the cookie's own name.
 */
using System;
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Transport;

/// <summary>
/// Credentials over plain HTTP: an Authorization header or a session cookie on a
/// request that never reached TLS.
/// </summary>
public sealed class CredentialsOverPlainHttpCheck : ISecurityCheck
{
    private static readonly ReadOnlyMemory<char> AuthorizationKey = "authorization".AsMemory();

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (exchange.Secure || exchange.IsLoopbackHost || exchange.IsMethod("CONNECT"))
        {
            return;
        }

        // An Authorization header with an empty value is not reported. The evidence for one that
        // is reported uses Secret redaction.
        if (exchange.TryGetRequestHeader("authorization", out var authorization) && !authorization.IsEmpty)
        {
            sink.Report(this, FindingEvidence.RequestHeader("authorization", authorization, EvidenceRedaction.Secret),
                AuthorizationKey);
        }

        // Each matching cookie is reported separately under its own name. The evidence is that
        // cookie's 'name=value' item with CookieValue redaction, not the whole Cookie header.
        foreach (var cookie in exchange.RequestCookies)
        {
            if (CookieNames.IsSessionLike(cookie.Name.Span))
            {
                sink.Report(this, FindingEvidence.RequestHeader("cookie", cookie.Pair, EvidenceRedaction.CookieValue),
                    cookie.Name);
            }
        }
    }

    public SecurityCheckDescriptor Descriptor { get; } =
        new("FXZ-TRANSPORT-001", "Credentials sent over plain HTTP", SecurityCheckCategory.Transport,
            SecuritySeverity.High, SecurityCheckNeeds.RequestHeaders)
        {
            Description = "The request carries an Authorization header or a session cookie without encryption, " +
                          "so anyone on the network path can read it and reuse it.",
            Remediation = "Serve the endpoint over HTTPS only, redirect HTTP to HTTPS, and mark session cookies " +
                          "Secure so the browser never sends them over HTTP.",
            Cwe = "CWE-319",
        };
}
