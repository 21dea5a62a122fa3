using Draretix.Readers;

namespace Draretix.Rules.Filters.RequestFilters
{
    /// <summary>
    /// Matches the path of the request, query string excluded.
    /// </summary>
    public class PathFilter : StringFilter
    {
        public PathFilter(string pattern, StringSelectorOperation operation = StringSelectorOperation.Exact)
            : base(pattern, operation)
        {
            CaseSensitive = true;
        }

        public override FilterScope FilterScope => FilterScope.RequestHeaderReceivedFromClient;

        public override string GenericName => "Path";

        protected override bool InternalApply(Authority authority, ExchangeInfo? exchange, IArchiveReader? archiveReader)
        {
            var path = exchange?.Path;

            if (path == null)
                return false;

            var queryIndex = path.IndexOf('?');

            return Match(queryIndex < 0 ? path : path.Substring(0, queryIndex));
        }

        public override IEnumerable<FilterExample> GetExamples()
        {
            yield return new FilterExample("Requests to /api/users", new PathFilter("/api/users"));
            yield return new FilterExample("Requests whose path starts with /api/",
                new PathFilter("/api/", StringSelectorOperation.StartsWith));
        }
    }
}
