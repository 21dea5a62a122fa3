/*
 * Rule actions that each hold a few settings and describe themselves through their stage,
 * description, friendly name and samples. Most run at RequestHeaderReceivedFromClient.
 * SetResponseBodyAction runs at ResponseHeaderReceivedFromServer, and ImpersonateAction runs at
 * OnAuthorityReceived. Only two add behaviour of their own: SetUserAgentAction resolves a profile
 * name to a user agent string, and ImpersonateAction adds warnings to the base validation about
 * the TLS engine setting and the profile name.
 */
using Draretix.Clients.Ssl;
using Draretix.Rules.Filters;

namespace Draretix.Rules.Actions
{
    [ActionMetadata("Replace the body of the server's response with the text given here.")]
    public class SetResponseBodyAction : Action
    {
        public SetResponseBodyAction(string body)
        {
            Body = body;
        }

        public string Body { get; set; }

        /// <summary>
        /// When set, also replaces the response content type.
        /// </summary>
        public string? ContentType { get; set; }

        public override FilterScope ActionScope => FilterScope.ResponseHeaderReceivedFromServer;

        /// <summary>
        /// There is no FriendlyName override, so FriendlyName falls back to this description and
        /// the body text does not appear in it.
        /// </summary>
        public override string DefaultDescription => "Set response body";

        public override IEnumerable<ActionExample> GetExamples()
        {
            yield return new ActionExample("Replace the body with an empty JSON array",
                new SetResponseBodyAction("[]") { ContentType = "application/json" });
        }
    }

    [ActionMetadata("Hold the request for a duration before sending it to the server.")]
    public class DelayAction : Action
    {
        public DelayAction(int duration)
        {
            Duration = duration;
        }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int Duration { get; set; }

        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Delay the request";

        public override string FriendlyName => $"Delay the request by {Duration} ms";

        public override IEnumerable<ActionExample> GetExamples()
        {
            // 2000 ms gives the two-second delay.
            yield return new ActionExample("Delay by 2 seconds", new DelayAction(2000));
        }
    }

    [ActionMetadata("Limit the speed at which the response body is sent to the client.")]
    public class ThrottleAction : Action
    {
        public ThrottleAction(long bandwidthBytesPerSeconds)
        {
            BandwidthBytesPerSeconds = bandwidthBytesPerSeconds;
        }

        public long BandwidthBytesPerSeconds { get; set; }

        /// <summary>
        /// Although it limits the response body, it runs at the request-header stage, so its
        /// filters must be known by then.
        /// </summary>
        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Throttle the exchange";

        public override string FriendlyName => $"Throttle to {BandwidthBytesPerSeconds} bytes/s";

        public override IEnumerable<ActionExample> GetExamples()
        {
            // 64 * 1024 gives 65536 bytes per second.
            yield return new ActionExample("Limit to 64 KB/s", new ThrottleAction(64 * 1024));
        }
    }

    [ActionMetadata("Answer the request with a redirection (3XX with a Location header) to another URL.")]
    public class RedirectAction : Action
    {
        public RedirectAction(string location)
        {
            Location = location;
        }

        public string Location { get; set; }

        /// <summary>
        /// 302 is used when no other status is set.
        /// </summary>
        public int StatusCode { get; set; } = 302;

        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Redirect the request";

        public override string FriendlyName => $"Redirect to {Location}";

        public override IEnumerable<ActionExample> GetExamples()
        {
            yield return new ActionExample("Redirect to the staging site", new RedirectAction("https://staging.example.com/"));
        }
    }

    [ActionMetadata("Pause the exchange so that it can be edited before it continues.")]
    public class BreakPointAction : Action
    {
        /// <summary>
        /// Breakpoint carries no settings, and its FriendlyName is the default description.
        /// </summary>
        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Breakpoint";
    }

    [ActionMetadata("Replace the user agent of the request with the one of a known client.")]
    public class SetUserAgentAction : Action
    {
        public SetUserAgentAction(string name)
        {
            Name = name;
        }

        /// <summary>
        /// A key of <see cref="SetUserAgentActionMapping.Map"/>, or a literal user agent.
        /// </summary>
        public string Name { get; set; }

        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Set user agent";

        public override string FriendlyName => $"Set user agent to {Name}";

        /// <summary>
        /// A known key returns its mapped user agent; any other Name, such as curl/8.0, is returned
        /// unchanged as a literal.
        /// </summary>
        public string GetUserAgent()
        {
            return SetUserAgentActionMapping.Default.Map.TryGetValue(Name, out var userAgent) ? userAgent : Name;
        }

        public override IEnumerable<ActionExample> GetExamples()
        {
            // The sample takes the map's first key, so the map must not be empty, or First throws.
            yield return new ActionExample("Look like Firefox on Windows",
                new SetUserAgentAction(SetUserAgentActionMapping.Default.Map.Keys.First()));
        }
    }

    [ActionMetadata("Make the TLS handshake and the HTTP/2 settings sent to the server look like those of a browser.")]
    public class ImpersonateAction : Action
    {
        public ImpersonateAction(string nameOrConfigFile)
        {
            NameOrConfigFile = nameOrConfigFile;
        }

        /// <summary>
        /// The flat name of a configuration (<see cref="ImpersonateConfiguration.ToFlatName"/>).
        /// </summary>
        public string NameOrConfigFile { get; set; }

        /// <summary>
        /// OnAuthorityReceived is the stage the base Validate compares filters against for this
        /// action.
        /// </summary>
        public override FilterScope ActionScope => FilterScope.OnAuthorityReceived;

        public override string DefaultDescription => "Impersonate a browser";

        public override string FriendlyName => $"Impersonate {NameOrConfigFile}";

        public override IEnumerable<string> Validate(DraretixSetting setting, Filter filter)
        {
            // Base scope warnings come first, then the engine check, then the profile check. Each
            // failing check adds one warning.
            foreach (var warning in base.Validate(setting, filter))
                yield return warning;

            if (!setting.UseBouncyCastle)
                yield return "impersonation needs the BouncyCastle TLS engine (UseBouncyCastle)";

            // All is true on an empty sequence, so with no known configurations every name is
            // reported as unknown. Names must equal ToFlatName exactly, by ordinal string
            // comparison.
            if (ImpersonateConfigurationManager.Instance.GetConfigurations()
                .All(c => c.Item1.ToFlatName() != NameOrConfigFile))
                yield return $"unknown impersonation profile «{NameOrConfigFile}»";
        }

        public override IEnumerable<ActionExample> GetExamples()
        {
            // First throws when the manager lists no configuration.
            yield return new ActionExample("Impersonate Chrome on Windows",
                new ImpersonateAction(ImpersonateConfigurationManager.Instance.GetConfigurations().First().Item1.ToFlatName()));
        }
    }
}
