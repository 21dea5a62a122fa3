using Draretix.Clients.Mock;
using Draretix.Rules.Filters;

namespace Draretix.Rules.Actions.HighLevelActions
{
    /// <summary>
    /// Fluent start of a rule added to a <see cref="DraretixSetting"/>: <c>ConfigureRule().When(filter)</c>.
    /// </summary>
    public class RuleConfigurationBuilder
    {
        private readonly DraretixSetting _setting;
        private readonly Guid? _ruleId;

        internal RuleConfigurationBuilder(DraretixSetting setting, Guid? ruleId)
        {
            _setting = setting;
            _ruleId = ruleId;
        }

        public RuleActionBuilder When(Filter filter)
        {
            return new RuleActionBuilder(_setting, _ruleId, filter);
        }
    }

    /// <summary>
    /// Ends a rule with its action; the rule is then added to the setting's rules.
    /// </summary>
    public class RuleActionBuilder
    {
        private readonly DraretixSetting _setting;
        private readonly Guid? _ruleId;
        private readonly Filter _filter;

        internal RuleActionBuilder(DraretixSetting setting, Guid? ruleId, Filter filter)
        {
            _setting = setting;
            _ruleId = ruleId;
            _filter = filter;
        }

        public DraretixSetting Do(Action action)
        {
            var rule = new Rule(action, _filter);

            // A rule configured again under the same id replaces the former one.
            if (_ruleId != null) {
                rule.Identifier = _ruleId.Value;
                _setting.AlterationRules.RemoveAll(r => r.Identifier == _ruleId.Value);
            }

            _setting.AlterationRules.Add(rule);

            return _setting;
        }

        /// <summary>
        /// Answers with <paramref name="text"/> as body.
        /// </summary>
        public DraretixSetting ReplyText(string text, int statusCode = 200, string contentType = "text/plain")
        {
            return Do(new MockedResponseAction(new MockedResponse {
                StatusCode = statusCode,
                Type = BodyType.Text,
                ContentFileType = BodyContentLoadingType.FromString,
                Content = text,
                ContentType = contentType
            }));
        }
    }
}
