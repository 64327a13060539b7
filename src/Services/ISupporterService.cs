using System.Net.Http;
using System.Text.Json;
using BraroFen.Infrastructure;

namespace BraroFen.Services;

public interface ISupporterService
{
    Task<IReadOnlyList<string>> GetSupportersAsync(CancellationToken cancellationToken = default);
}
