/*
 * Converts a catalog entry into a document correction engine package, rejecting entries of another
 * kind or without a tensor contract; the remaining fields are copied positionally into the package
 * constructor.
 */
namespace BraroFen.Models;

public static class OptionalComponentCatalogMappings
{
    public static DocumentCorrectionEnginePackage ToDocumentCorrectionEnginePackage(this OptionalComponentCatalogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Only Kind and TensorContract are checked here; the null-forgiving operators below only
        // silence compiler warnings and add no runtime check.
        if (entry.Kind != OptionalComponentKind.DocumentCorrectionEngine || entry.TensorContract is null)
            throw new InvalidDataException("The catalog entry is not a complete document correction component.");

        return new DocumentCorrectionEnginePackage(
            entry.ComponentId,
            entry.EngineId!,
            entry.Version!,
            entry.FileName,
            entry.UpstreamRepository!,
            entry.UpstreamReference!,
            entry.License!,
            entry.ExpectedSize,
            entry.Sha256,
            entry.PrimarySource,
            entry.FallbackSource,
            entry.TensorContract,
            entry.QualityProfileVersion!,
            entry.MinimumApplicationVersion);
    }
}
