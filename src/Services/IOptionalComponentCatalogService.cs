/*
 * Exposes a built-in catalog and a long sequence value synchronously, while getting the effective
 * catalog and refreshing it are asynchronous and cancellable.
 */
using System.Net.Http;
using System.Text.Json;
using BraroFen.Models;

namespace BraroFen.Services;

public interface IOptionalComponentCatalogService
{
    OptionalComponentCatalog EmbeddedCatalog { get; }

    long HighestAcceptedSequence { get; }

    Task<OptionalComponentCatalog> GetEffectiveCatalogAsync(CancellationToken cancellationToken = default);

    Task<OptionalComponentCatalogRefreshResult> RefreshAsync(CancellationToken cancellationToken = default);
}
