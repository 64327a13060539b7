/*
 * Asynchronously fetches supporters as a read-only list of strings.
 */
using System.Net.Http;
using System.Text.Json;

namespace BraroFen.Services;

public interface ISupporterService
{
    Task<IReadOnlyList<string>> GetSupportersAsync(CancellationToken cancellationToken = default);
}
