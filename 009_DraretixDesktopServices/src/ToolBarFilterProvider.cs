/*
 * Builds a fixed list of default toolbar filters once per instance and hands it out through
 * GetDefault. TemplateToolBarFilterProvider uses their identifiers to keep defaults out of its
 * last-used list, and UiStateManager copies them into every UiState it produces.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Draretix.Desktop.Services.Models;
using Draretix.Rules.Filters;
using Draretix.Rules.Filters.RequestFilters;
using Draretix.Rules.Filters.ResponseFilters;

namespace Draretix.Desktop.Services
{
    public class ToolBarFilterProvider
    {
        private readonly List<ToolBarFilter> _defaults;

        public IReadOnlyCollection<ToolBarFilter> GetDefault()
        {
            // Returns the stored list itself, typed as read-only, so every caller sees the same
            // instances.
            return _defaults;
        }

        public ToolBarFilterProvider()
        {
            _defaults = new List<ToolBarFilter> {
                new (AnyFilter.Default),
                new (new JsonResponseFilter()),
                new (new MethodFilter("POST")),
                new (new StatusCodeSuccessFilter()),
                new (new FilterCollection(
                    new StatusCodeClientErrorFilter(),
                    new StatusCodeServerErrorFilter())
                {
                    Operation = SelectorCollectionOperation.Or,
                    ExplicitShortName = "err",
                    Description = "Error 4XX and 5XX",
                }),
                new (new IsGrpcFilter()),
                new (new FilterCollection(
                    new PathFilter("/v1/chat/completions"),
                    new PathFilter("/v1/messages"),
                    new HostFilter("api.openai.com"),
                    new HostFilter("api.anthropic.com"))
                {
                    Operation = SelectorCollectionOperation.Or,
                    ExplicitShortName = "llm",
                    Description = "LLM Apis",
                }),
                new (new IsWebSocketFilter())
            };
        }
    }
}
