/*
 * Contract that runs a text query against the search index, capped at a result limit.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface ISearchIndexReader
{
    Task<IReadOnlyList<SearchResultItem>> SearchAsync(string query, int limit, CancellationToken cancellationToken);
}
