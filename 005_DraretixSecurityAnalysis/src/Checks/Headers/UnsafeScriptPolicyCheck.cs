/*
 * Reads every Content-Security-Policy header of an HTML document and reports when inline scripts
 * or string evaluation remain allowed by every policy that governs scripts. The two cases are
 * reported as separate, separately keyed findings. Only the policies for which TryGetScriptSources
 * yields sources take part, and the first header that holds such a policy becomes the evidence.
 */
using Draretix.SecurityAnalysis.Parsing;

namespace Draretix.SecurityAnalysis.Checks.Headers;

/// <summary>
/// Reports a Content-Security-Policy that re-allows exactly what causes XSS: inline scripts and string evaluation.
/// </summary>
public sealed class UnsafeScriptPolicyCheck : ISecurityCheck
{
    /// <summary>
    /// These keys keep the two possible findings of this check apart within the same exchange.
    /// </summary>
    private static readonly ReadOnlyMemory<char> UnsafeInlineKey = "unsafe-inline".AsMemory();
    private static readonly ReadOnlyMemory<char> UnsafeEvalKey = "unsafe-eval".AsMemory();

    public SecurityCheckDescriptor Descriptor { get; } = new(
        "FXZ-HEADER-002",
        "Content-Security-Policy allows unsafe scripts",
        SecurityCheckCategory.Header,
        SecuritySeverity.Low,
        SecurityCheckNeeds.RequestHeaders | SecurityCheckNeeds.ResponseHeaders)
    {
        Description = "The policy lets inline scripts run ('unsafe-inline') or lets strings be evaluated as code "
                      + "('unsafe-eval'). Both are what an injected script needs, so the policy no longer protects "
                      + "against cross-site scripting.",
        Remediation = "Move inline scripts to files or allow them with a nonce or a hash, and remove 'unsafe-inline' "
                      + "and 'unsafe-eval' from script-src.",
        Cwe = "CWE-693",
        DocumentationUrl = "https://developer.mozilla.org/docs/Web/HTTP/Reference/Headers/Content-Security-Policy/script-src"
    };

    public void Inspect(ExchangeView exchange, FindingSink sink)
    {
        if (!exchange.IsHtmlDocument)
            return;

        var seen = false;
        // Both flags start true and are ANDed for each policy, because a browser enforces all
        // policies at once. Example: one header allowing 'unsafe-inline' and another with only
        // script-src 'self' leave allowsInlineScripts false.
        var allowsInlineScripts = true;
        var allowsEval = true;

        ReadOnlyMemory<char> header = default;

        var headers = exchange.ResponseHeaders;
        for (var i = 0; i < headers.Length; i++)
        {
            var field = headers[i];
            if (!ExchangeView.IsNamed(field, "content-security-policy"))
                continue;

            var value = field.Value.Span;
            while (ContentSecurityPolicy.TryNextPolicy(ref value, out var policy))
            {
                // A policy without script sources neither clears the flags nor marks the page as
                // seen.
                if (!ContentSecurityPolicy.TryGetScriptSources(policy, out var sources))
                    continue;

                // Only the first header with script sources is kept as evidence. A report needs
                // every such policy to allow, so that header allows as well.
                if (!seen)
                    header = field.Value;

                seen = true;

                allowsInlineScripts &= ContentSecurityPolicy.AllowsInlineScript(sources);
                allowsEval &= ContentSecurityPolicy.HasSource(sources, "'unsafe-eval'".AsSpan());
            }
        }

        // Without this guard, a page whose policies never govern scripts would be reported on the
        // flags' initial true values.
        if (!seen)
            return;

        var evidence = FindingEvidence.ResponseHeader("content-security-policy", header);

        if (allowsInlineScripts)
            sink.Report(this, evidence.WithNote("'unsafe-inline' applies to scripts"), key: UnsafeInlineKey);

        if (allowsEval)
            sink.Report(this, evidence.WithNote("'unsafe-eval' applies to scripts"), key: UnsafeEvalKey);
    }
}
