using Draretix.Rules;
using Draretix.Rules.Actions;
using Draretix.Rules.Filters;
using Xunit;

namespace Draretix.Tests.Rules;

public class RuleYamlTests
{
    private readonly RuleConfigParser _parser = new();

    internal static ExchangeInfo Exchange(string host, string method, string path, int status = 0,
        params (string Name, string Value)[] responseHeaders)
    {
        return new ExchangeInfo {
            KnownAuthority = host, KnownPort = 443, Secure = true,
            RequestHeader = new RequestHeaderInfo { Method = method.AsMemory(), Path = path.AsMemory() },
            ResponseHeader = status == 0 ? null : new ResponseHeaderInfo {
                StatusCode = status,
                Headers = responseHeaders.Select(h => new HeaderFieldInfo(h.Name, h.Value)).ToList()
            }
        };
    }

    [Fact]
    public void Single_rule_parses_matches_by_its_filter_and_round_trips()
    {
        const string yaml = """
            name: add csp
            filter:
              typeKind: HostFilter
              pattern: .example.com
              operation: EndsWith
            action:
              typeKind: UpdateResponseHeaderAction
              headerName: Content-Security-Policy
              headerValue: default-src 'self'
              addIfMissing: true
            """;

        var rule = _parser.TryGetRuleFromYaml(yaml, out var errors);

        Assert.Null(errors);
        Assert.Equal("add csp", rule!.Name);
        Assert.True(rule.Filter.Apply(Exchange("api.example.com", "GET", "/")));
        Assert.False(rule.Filter.Apply(Exchange("example.org", "GET", "/")));

        var action = Assert.IsType<UpdateResponseHeaderAction>(rule.Action);
        var headers = new List<KeyValuePair<string, string>> { new("content-security-policy", "x"), new("Server", "s") };
        action.Apply(headers);
        Assert.Equal("default-src 'self'", headers[0].Value);
        Assert.Equal(2, headers.Count);

        // Written back and read again: the same rule.
        var written = _parser.GetYamlFromRule(rule);
        var again = _parser.TryGetRuleFromYaml(written, out errors);
        Assert.Null(errors);
        Assert.Equal(written, _parser.GetYamlFromRule(again!));
    }

    [Fact]
    public void Rule_list_parses_nested_collections_and_round_trips()
    {
        const string yaml = """
            rules:
              - filter:
                  typeKind: FilterCollection
                  operation: Or
                  children:
                    - typeKind: PathFilter
                      pattern: /api/
                      operation: StartsWith
                    - typeKind: MethodFilter
                      pattern: post
                action:
                  typeKind: MockedResponseAction
                  response:
                    statusCode: 503
                    content: "200"
              - filter:
                  typeKind: StatusCodeServerErrorFilter
                  inverted: true
                action:
                  typeKind: DeleteResponseHeaderAction
                  headerName: Server
            """;

        var set = _parser.TryGetRuleSetFromYaml(yaml, out var errors);

        Assert.Null(errors);
        Assert.Equal(2, set!.Rules.Length);

        var (first, second) = (set.Rules[0], set.Rules[1]);
        Assert.True(first.Filter.Apply(Exchange("h", "GET", "/api/users?id=1")));
        Assert.True(first.Filter.Apply(Exchange("h", "POST", "/other")));
        Assert.False(first.Filter.Apply(Exchange("h", "GET", "/API/users")));

        var mocked = Assert.IsType<MockedResponseAction>(first.Action).Response;
        Assert.Equal(503, mocked.StatusCode);
        Assert.Equal("200"u8.ToArray(), mocked.GetBodyBytes());

        // Inverted server-error filter: 200 passes, 502 does not.
        Assert.True(second.Filter.Apply(Exchange("h", "GET", "/", 200)));
        Assert.False(second.Filter.Apply(Exchange("h", "GET", "/", 502)));

        var written = _parser.GetYamlFromRuleSet(set);
        var again = _parser.TryGetRuleSetFromYaml(written, out errors);
        Assert.Null(errors);
        Assert.Equal(written, _parser.GetYamlFromRuleSet(again!));
    }

    [Fact]
    public void Bad_yaml_and_unknown_type_kind_give_positioned_errors()
    {
        Assert.Null(_parser.TryGetRuleFromYaml("filter:\n  typeKind: HostFilter\n   pattern: x\n", out var syntaxErrors));
        Assert.Equal(3, Assert.Single(syntaxErrors!).Line);

        const string yaml = """
            rules:
              - filter:
                  typeKind: AnyFilter
                action:
                  typeKind: NoSuchAction
            """;

        Assert.Null(_parser.TryGetRuleSetFromYaml(yaml, out var errors));
        var error = Assert.Single(errors!);
        Assert.Equal((5, 17), (error.Line, error.Column));
        Assert.Equal("rules[0].action.typeKind", error.Path);
        Assert.Contains("NoSuchAction", error.Message);

        // A property of the wrong type is placed on its own node.
        Assert.Null(_parser.TryGetRuleFromYaml("filter:\n  typeKind: AnyFilter\naction:\n  typeKind: DelayAction\n  duration: soon\n", out errors));
        Assert.Equal(5, Assert.Single(errors!).Line);
    }
}
