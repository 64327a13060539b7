/*
 * Holds the outcome of a catalog refresh, including which source supplied the catalog, plus an
 * exception type that carries a failure code.
 */
namespace BraroFen.Models;

public sealed record OptionalComponentCatalogRefreshResult(
    OptionalComponentCatalog Catalog,
    bool UsedRemote,
    bool UsedCachedCatalog,
    string? FailureCode = null);

/// <summary>
/// Deriving from IOException lets existing IOException handlers catch it too.
/// </summary>
public sealed class OptionalComponentCatalogValidationException : IOException
{
    public OptionalComponentCatalogValidationException(string failureCode, string message) : base(message) =>
        FailureCode = failureCode;

    public OptionalComponentCatalogValidationException(string failureCode, string message, Exception innerException) :
        base(message, innerException) => FailureCode = failureCode;

    public string FailureCode { get; }
}
