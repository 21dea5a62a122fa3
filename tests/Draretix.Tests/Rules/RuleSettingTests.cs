using System.Text.Json;
using Draretix.Clients.Ssl;
using Draretix.Rules;
using Draretix.Rules.Actions;
using Draretix.Rules.Filters;
using Draretix.Rules.Filters.RequestFilters;
using Draretix.Rules.Filters.ResponseFilters;
using Xunit;

namespace Draretix.Tests.Rules;

public class RuleSettingTests
{
    [Fact]
    public void ReplyText_adds_a_mocked_response_rule_to_the_setting()
    {
        var setting = new DraretixSetting();
        var id = Guid.NewGuid();

        setting.ConfigureRule(id).When(new FilterCollection(new IsSelfFilter(), new PathFilter("/bash-script")))
            .ReplyText("old", 200, "text/plain");
        setting.ConfigureRule(id).When(new FilterCollection(new IsSelfFilter(), new PathFilter("/bash-script")))
            .ReplyText("echo hi", 201, "text/x-sh");

        var rule = Assert.Single(setting.AlterationRules);
        var response = Assert.IsType<MockedResponseAction>(rule.Action).Response;
        Assert.Equal((201, "text/x-sh", "echo hi"), (response.StatusCode, response.GetContentType(), System.Text.Encoding.UTF8.GetString(response.GetBodyBytes())));

        Assert.True(rule.Filter.Apply(new Authority("127.0.0.1", 44344, false),
            RuleYamlTests.Exchange("127.0.0.1", "GET", "/bash-script")));
        Assert.False(rule.Filter.Apply(new Authority("203.0.113.9", 80, false),
            RuleYamlTests.Exchange("203.0.113.9", "GET", "/bash-script")));
    }

    [Fact]
    public void Setting_round_trips_as_json_with_its_default_ca_made_once()
    {
        var dataDirectory = Directory.CreateTempSubdirectory("c2-ca").FullName;

        try {
            var ca = Certificate.GetOrCreateDefault(dataDirectory);
            var again = Certificate.GetOrCreateDefault(dataDirectory);
            Assert.Equal(ca.GetX509Certificate().Thumbprint, again.GetX509Certificate().Thumbprint);
            Assert.True(ca.GetX509Certificate().HasPrivateKey);

            var setting = new DraretixSetting { SaveFilter = new JsonResponseFilter { Inverted = true }, UseBouncyCastle = true };
            setting.SetCaCertificate(ca);

            var json = JsonSerializer.Serialize(setting, JsonSerializerOptions.Default);
            var read = JsonSerializer.Deserialize<DraretixSetting>(json, JsonSerializerOptions.Default)!;

            Assert.Equal(setting.BoundPoints[0].EndPoint, read.BoundPoints.Single().EndPoint);
            Assert.True(read.UseBouncyCastle);
            Assert.True(Assert.IsType<JsonResponseFilter>(read.SaveFilter).Inverted);
            Assert.Equal(ca.GetX509Certificate().Thumbprint, read.CaCertificate.GetX509Certificate().Thumbprint);
        }
        finally {
            Directory.Delete(dataDirectory, true);
        }
    }

    [Fact]
    public void Validate_warns_when_the_filter_is_known_after_the_action_runs()
    {
        var setting = new DraretixSetting();

        Assert.Empty(new DeleteResponseHeaderAction("Server").Validate(setting, new StatusCodeSuccessFilter()));
        Assert.Single(new DelayAction(10).Validate(setting, new StatusCodeSuccessFilter()));
    }

    [Fact]
    public void User_agent_and_impersonation_lists_are_given()
    {
        Assert.Contains(SetUserAgentActionMapping.Default.Map, kv => kv.Value.StartsWith("Mozilla/5.0"));

        var flatNames = ImpersonateConfigurationManager.Instance.GetConfigurations()
            .Select(c => c.Item1.ToFlatName()).ToList();
        Assert.NotEmpty(flatNames);
        Assert.Equal(flatNames.Count, flatNames.Distinct().Count());
    }
}
