/*
 * Header-editing rule actions that change a list of name and value pairs in place. The abstract
 * base holds the header name and three helpers that match names ignoring case: append a line,
 * replace the value of every match, and remove every match. Each concrete class wires Apply to one
 * helper and fixes its stage: request variants run at RequestHeaderReceivedFromClient and response
 * variants at ResponseHeaderReceivedFromServer. Header values and the AddIfMissing switch are
 * plain settable properties, and each class offers one sample action.
 */
namespace Draretix.Rules.Actions
{
    /// <summary>
    /// An action that edits a header list. Header names are compared ignoring case.
    /// </summary>
    public abstract class HeaderAlterationAction : Action
    {
        protected HeaderAlterationAction(string headerName)
        {
            HeaderName = headerName;
        }

        public string HeaderName { get; set; }

        /// <summary>
        /// Edits <paramref name="headers"/> in place.
        /// </summary>
        public abstract void Apply(List<KeyValuePair<string, string>> headers);

        /// <summary>
        /// This is an ordinal ignore-case match: Content-Type and content-type are the same header,
        /// with no culture rules involved.
        /// </summary>
        protected bool IsTarget(KeyValuePair<string, string> header)
        {
            return string.Equals(header.Key, HeaderName, StringComparison.OrdinalIgnoreCase);
        }

        protected void AddHeader(List<KeyValuePair<string, string>> headers, string value)
        {
            // Appends at the end, using the spelling of HeaderName, even when a line with that
            // name already exists.
            headers.Add(new KeyValuePair<string, string>(HeaderName, value));
        }

        protected void UpdateHeader(List<KeyValuePair<string, string>> headers, string value, bool addIfMissing)
        {
            var found = false;

            for (var i = 0; i < headers.Count; i++) {
                if (!IsTarget(headers[i]))
                    continue;

                headers[i] = new KeyValuePair<string, string>(headers[i].Key, value);
                found = true;
            }

            // When nothing matched, the header is appended only if addIfMissing is set; otherwise
            // the list is left as it was.
            if (!found && addIfMissing)
                AddHeader(headers, value);
        }

        protected void DeleteHeader(List<KeyValuePair<string, string>> headers)
        {
            // Removes all matching lines; a list without the header is left unchanged.
            headers.RemoveAll(IsTarget);
        }
    }

    [ActionMetadata("Append a header line to the request. An existing header of the same name is kept.")]
    public class AddRequestHeaderAction : HeaderAlterationAction
    {
        public AddRequestHeaderAction(string headerName, string headerValue) : base(headerName)
        {
            HeaderValue = headerValue;
        }

        public string HeaderValue { get; set; }

        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Add request header";

        public override string FriendlyName => $"Add request header {HeaderName}: {HeaderValue}";

        public override void Apply(List<KeyValuePair<string, string>> headers) => AddHeader(headers, HeaderValue);

        public override IEnumerable<ActionExample> GetExamples()
        {
            yield return new ActionExample("Add an authorization header",
                new AddRequestHeaderAction("Authorization", "Bearer my-token"));
        }
    }

    [ActionMetadata("Replace the value of a request header. With addIfMissing, the header is added when absent.")]
    public class UpdateRequestHeaderAction : HeaderAlterationAction
    {
        public UpdateRequestHeaderAction(string headerName, string headerValue) : base(headerName)
        {
            HeaderValue = headerValue;
        }

        public string HeaderValue { get; set; }

        /// <summary>
        /// False by default, so an absent header stays absent unless this is set.
        /// </summary>
        public bool AddIfMissing { get; set; }

        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Update request header";

        public override string FriendlyName => $"Set request header {HeaderName}: {HeaderValue}";

        /// <summary>
        /// With AddIfMissing set and no Accept line, Accept: application/json is appended. With an
        /// Accept line present, its value is replaced in place.
        /// </summary>
        public override void Apply(List<KeyValuePair<string, string>> headers) => UpdateHeader(headers, HeaderValue, AddIfMissing);

        public override IEnumerable<ActionExample> GetExamples()
        {
            yield return new ActionExample("Replace the accept header",
                new UpdateRequestHeaderAction("Accept", "application/json") { AddIfMissing = true });
        }
    }

    /// <summary>
    /// No value is needed: every line named HeaderName is removed, whatever its casing.
    /// </summary>
    [ActionMetadata("Remove every line of a request header.")]
    public class DeleteRequestHeaderAction : HeaderAlterationAction
    {
        public DeleteRequestHeaderAction(string headerName) : base(headerName)
        {
        }

        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Remove request header";

        public override string FriendlyName => $"Remove request header {HeaderName}";

        public override void Apply(List<KeyValuePair<string, string>> headers) => DeleteHeader(headers);

        public override IEnumerable<ActionExample> GetExamples()
        {
            yield return new ActionExample("Remove the cookies sent", new DeleteRequestHeaderAction("Cookie"));
        }
    }

    [ActionMetadata("Append a header line to the response. An existing header of the same name is kept.")]
    public class AddResponseHeaderAction : HeaderAlterationAction
    {
        public AddResponseHeaderAction(string headerName, string headerValue) : base(headerName)
        {
            HeaderValue = headerValue;
        }

        public string HeaderValue { get; set; }

        /// <summary>
        /// Response variants use the ResponseHeaderReceivedFromServer stage, so the base Validate
        /// compares filters against that stage.
        /// </summary>
        public override FilterScope ActionScope => FilterScope.ResponseHeaderReceivedFromServer;

        public override string DefaultDescription => "Add response header";

        public override string FriendlyName => $"Add response header {HeaderName}: {HeaderValue}";

        public override void Apply(List<KeyValuePair<string, string>> headers) => AddHeader(headers, HeaderValue);

        public override IEnumerable<ActionExample> GetExamples()
        {
            yield return new ActionExample("Allow any origin",
                new AddResponseHeaderAction("Access-Control-Allow-Origin", "*"));
        }
    }

    [ActionMetadata("Replace the value of a response header. With addIfMissing, the header is added when absent.")]
    public class UpdateResponseHeaderAction : HeaderAlterationAction
    {
        public UpdateResponseHeaderAction(string headerName, string headerValue) : base(headerName)
        {
            HeaderValue = headerValue;
        }

        public string HeaderValue { get; set; }

        /// <summary>
        /// Defaults to false, as in the request variant.
        /// </summary>
        public bool AddIfMissing { get; set; }

        public override FilterScope ActionScope => FilterScope.ResponseHeaderReceivedFromServer;

        public override string DefaultDescription => "Update response header";

        public override string FriendlyName => $"Set response header {HeaderName}: {HeaderValue}";

        public override void Apply(List<KeyValuePair<string, string>> headers) => UpdateHeader(headers, HeaderValue, AddIfMissing);

        public override IEnumerable<ActionExample> GetExamples()
        {
            // The sample sets AddIfMissing, so Cache-Control: no-store ends up present whether or
            // not the server sent one.
            yield return new ActionExample("Disable caching",
                new UpdateResponseHeaderAction("Cache-Control", "no-store") { AddIfMissing = true });
        }
    }

    [ActionMetadata("Remove every line of a response header.")]
    public class DeleteResponseHeaderAction : HeaderAlterationAction
    {
        public DeleteResponseHeaderAction(string headerName) : base(headerName)
        {
        }

        public override FilterScope ActionScope => FilterScope.ResponseHeaderReceivedFromServer;

        public override string DefaultDescription => "Remove response header";

        public override string FriendlyName => $"Remove response header {HeaderName}";

        /// <summary>
        /// Only HeaderName is read; the list is edited in place and nothing is returned.
        /// </summary>
        public override void Apply(List<KeyValuePair<string, string>> headers) => DeleteHeader(headers);

        public override IEnumerable<ActionExample> GetExamples()
        {
            yield return new ActionExample("Remove the server banner", new DeleteResponseHeaderAction("Server"));
        }
    }
}
