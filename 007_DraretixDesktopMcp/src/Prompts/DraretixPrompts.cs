/*
 * Registers four prompt templates with the Model Context Protocol server. Each static method
 * returns a text script that tells the model which Draretix tools to call, in what order, and what
 * shape its answer should take. No tool is called here: the methods only build strings. Three of
 * them splice their single argument into an interpolated raw string literal, and the session
 * overview takes no argument. The tool and field names inside the text are plain strings, so the
 * compiler does not check them against the registered tools or the JSON the models produce.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace Draretix.Desktop.Mcp.Prompts;

/// <summary>
///     Slash-command templates exposed to the agent. Each one orchestrates several
///     tools and leaves the analysis to the model.
/// </summary>
[McpServerPromptType]
public sealed class DraretixPrompts
{
    /// <summary>
    /// Clients invoke the prompt by Name, not by the method name, and Description is what the model
    /// sees when prompts are listed.
    /// </summary>
    [McpServerPrompt(Name = "draretix_debug_slow_request", Title = "Explain why a request was slow"),
     Description("Step-by-step latency investigation of one exchange: proxy timings, connection setup, raw packets if available.")]
    public static string DebugSlowRequest(
        [Description("Exchange id to investigate.")]
        int exchange_id)
    {
        // The steps go from cheap to costly and depend on evidence. The connection lookup runs
        // only when the exchange opened a new connection, and the packet tools run only when the
        // detail reports rawPacketCaptureAvailable as true, so the model skips them for reused
        // connections or sessions without a raw capture.
        return $"""
                Investigate why exchange {exchange_id} in Draretix was slow and explain it in plain language.

                1. Call draretix_get_exchange for {exchange_id}. Read the timings breakdown: queued, dns, tcp handshake,
                   tls handshake, sending, waiting (time to first byte), receiving. Note whether the connection was reused.
                2. If the connection was new, call draretix_get_connection for its connectionId and compare DNS/TCP/TLS times.
                3. If rawPacketCaptureAvailable is true, call draretix_pcap_correlate_exchange for {exchange_id}: it says whether
                   the wait was network round trip, packet loss, server think time, a receive-window stall or a shared
                   connection. Use draretix_pcap_connection_summary on the connection for the health verdict.
                4. Check for related context: draretix_summarize_exchanges with the same host to see whether the slowness is
                   systematic (compare p50/p95 with this exchange), and draretix_get_formatted if the payload size or
                   content matters.

                Answer with: the dominant phase and its duration, the root cause you attribute (network / server /
                client / connection setup) with the evidence numbers, and one concrete next step for the developer.
                """;
    }

    /// <summary>
    /// Takes a single id like the slow-request prompt; only the script differs.
    /// </summary>
    [McpServerPrompt(Name = "draretix_explain_failure", Title = "Explain a failed request"),
     Description(
         "Diagnose an exchange that failed (4xx/5xx, network error, TLS error) using headers, bodies and connection details.")]
    public static string ExplainFailure(
        [Description("Exchange id to diagnose.")]
        int exchange_id)
    {
        // Splices exchange_id into the first two steps. The last step widens from the single
        // exchange to its host, so the model can tell a one-off failure from a recurring one
        // before it names a cause.
        return $"""
                Diagnose why exchange {exchange_id} in Draretix failed.

                1. draretix_get_exchange {exchange_id}: status, clientErrors, request and response headers, connection TLS details.
                2. draretix_get_formatted {exchange_id} for decoded request/response payloads (JSON errors, form fields, JWT claims).
                   Use draretix_get_body if you need the raw text.
                3. If it is an authentication or authorization problem, inspect the authorization header / cookies / JWT expiry.
                4. If it is a network or TLS error, call draretix_get_connection and, when a raw capture exists,
                   draretix_pcap_tls_timeline and draretix_pcap_tcp_health for alerts, resets and retransmissions.
                5. Look for a pattern: draretix_summarize_exchanges with the same host (error count, status classes), then
                   draretix_list_exchanges with only_errors=true for the individual failures.

                Answer with the most likely cause, the evidence (quote the relevant header or payload fields), and how to fix
                or reproduce it (a curl equivalent can be derived from the request headers and body).
                """;
    }

    [McpServerPrompt(Name = "draretix_write_rule", Title = "Write a Draretix rule from a description"),
     Description(
         "Author, validate and (with control tier) add a Draretix rule that matches an intent such as 'mock /api/users with a 500'.")]
    public static string WriteRule(
        [Description("What the rule should do, in plain language.")]
        string intent)
    {
        // The intent text is spliced in verbatim on the first line, so whatever the user typed
        // becomes part of the instructions. Validation repeats until valid is true. Adding the
        // rule requires both the control tier and the user's consent; without them the model only
        // shows the YAML and explains how to import it.
        return $"""
                Write a Draretix rule that does the following: {intent}

                1. Pick the filter with draretix_describe_filters (host, path, method, header, status... filters can be
                   combined in a FilterCollection with operation And/Or) and the action with draretix_describe_actions
                   (MockedResponseAction, Add/Update/DeleteRequestHeaderAction, DelayAction, ThrottleAction, RedirectAction,
                   SetResponseBodyAction, ...). Reuse the YAML examples they return.
                2. Author the YAML as a single rule (filter: / action:) or a rules: list.
                3. Call draretix_validate_rules and fix every error it reports until valid is true; read the warnings.
                4. Show the final YAML to the user. If control tools are enabled and the user agreed, call draretix_add_rules;
                   otherwise explain how to import it (Rules > Import YAML in the app).
                """;
    }

    [McpServerPrompt(Name = "draretix_session_overview", Title = "Summarize the current capture session"),
     Description(
         "High-level overview of what is in the current session: hosts, errors, slow requests, transport health.")]
    public static string SessionOverview()
    {
        // A plain raw literal with no $, since this prompt takes no argument, so any braces in the
        // text appear as written. It steers the model to the aggregate summary instead of paging
        // through list results, and keeps list_exchanges for drilling into one host or one kind of
        // failure.
        return """
               Give the user a concise overview of the current Draretix session.

               1. draretix_get_status for capture state and counts.
               2. draretix_summarize_exchanges (no filters) for the whole picture: hosts, status classes, methods, content
                  types, bytes, duration / time-to-first-byte percentiles, and the slowest, largest and failed exchanges
                  with their ids. Do not page through draretix_list_exchanges to build this; use it only to drill into one
                  host or one kind of failure (e.g. host=..., only_errors=true), and draretix_get_exchange on single ids.
               3. If raw packet capture was on (rawPacketCapture in the status), draretix_pcap_session_report for transport
                  health (retransmissions, resets, handshake round trips by host).

               Report: traffic shape (top hosts, request counts, bytes), notable failures with ids, the slowest exchanges
               with ids and the likely reason, transport findings, and suggested follow-up questions the user can ask.
               """;
    }
}
