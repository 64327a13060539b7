/*
 * Immutable catalog of optional components carrying schema version, sequence, issue and expiry
 * times, key id and minimum application version.
 */
namespace BraroFen.Models;

public sealed record OptionalComponentCatalog(
    int SchemaVersion,
    long Sequence,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    string KeyId,
    string MinimumApplicationVersion,
    IReadOnlyList<OptionalComponentCatalogEntry> Components);
