/*
 * Rule action that answers a request with a stored MockedResponse and runs at the request-header
 * stage. Its friendly name shows the response's status code.
 */
using Draretix.Clients.Mock;

namespace Draretix.Rules.Actions
{
    /// <summary>
    /// Answers the request with <see cref="Response"/>; the request never reaches the server.
    /// </summary>
    [ActionMetadata("Reply to the request with a response defined here (status code, headers and body). " +
                    "The remote server is not contacted.")]
    public class MockedResponseAction : Action
    {
        /// <summary>
        /// The parameterless form keeps Response as a fresh default MockedResponse, so Response is
        /// not null right after construction.
        /// </summary>
        public MockedResponseAction()
        {
        }

        public MockedResponseAction(MockedResponse response)
        {
            Response = response;
        }

        public MockedResponse Response { get; set; } = new();

        public override FilterScope ActionScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string DefaultDescription => "Mock a response";

        public override string FriendlyName => $"Mock a response with status {Response.StatusCode}";

        public override IEnumerable<ActionExample> GetExamples()
        {
            yield return new ActionExample("Reply with a JSON body",
                new MockedResponseAction(new MockedResponse {
                    StatusCode = 200, Type = BodyType.Json, Content = "{ \"ok\": true }"
                }));
            // This sample sets no body type, so MockedResponse's default type applies.
            yield return new ActionExample("Reply with an error 500",
                new MockedResponseAction(new MockedResponse {
                    StatusCode = 500, Content = "Internal server error"
                }));
        }
    }
}
