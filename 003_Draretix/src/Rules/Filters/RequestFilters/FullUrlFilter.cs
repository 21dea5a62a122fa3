using Draretix.Readers;

namespace Draretix.Rules.Filters.RequestFilters
{
    /// <summary>
    /// Matches the full URL of the request.
    /// </summary>
    public class FullUrlFilter : StringFilter
    {
        public FullUrlFilter(string pattern, StringSelectorOperation operation = StringSelectorOperation.Contains)
            : base(pattern, operation)
        {
        }

        public override FilterScope FilterScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string GenericName => "URL";

        protected override bool InternalApply(Authority authority, ExchangeInfo? exchange, IArchiveReader? archiveReader)
        {
            return Match(exchange?.FullUrl);
        }

        public override IEnumerable<FilterExample> GetExamples()
        {
            yield return new FilterExample("URLs containing /v2/", new FullUrlFilter("/v2/"));
        }
    }
}
