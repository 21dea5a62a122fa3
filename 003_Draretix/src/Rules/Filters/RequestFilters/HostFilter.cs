using Draretix.Readers;

namespace Draretix.Rules.Filters.RequestFilters
{
    /// <summary>
    /// Matches the host name of the request's authority.
    /// </summary>
    public class HostFilter : StringFilter
    {
        public HostFilter(string pattern, StringSelectorOperation operation = StringSelectorOperation.Exact)
            : base(pattern, operation)
        {
        }

        public override FilterScope FilterScope => FilterScope.OnAuthorityReceived;

        public override string GenericName => "Host";

        protected override bool InternalApply(Authority authority, ExchangeInfo? exchange, IArchiveReader? archiveReader)
        {
            return Match(authority.HostName);
        }

        public override IEnumerable<FilterExample> GetExamples()
        {
            yield return new FilterExample("Requests to www.example.com", new HostFilter("www.example.com"));
            yield return new FilterExample("Requests to any subdomain of example.com",
                new HostFilter(".example.com", StringSelectorOperation.EndsWith));
        }
    }
}
