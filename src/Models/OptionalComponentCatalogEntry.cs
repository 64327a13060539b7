/*
 * Describes one optional component by value: kind, identity, version, language, upstream origin,
 * licence, expected size, SHA-256 hash, primary and fallback source URIs, and tensor contract.
 */
namespace BraroFen.Models;

public sealed record OptionalComponentCatalogEntry(
    OptionalComponentKind Kind,
    string ComponentId,
    string EngineId,
    string Version,
    string FileName,
    string LanguageCode,
    string UpstreamRepository,
    string UpstreamReference,
    string License,
    long ExpectedSize,
    string Sha256,
    Uri PrimarySource,
    Uri FallbackSource,
    DocumentCorrectionTensorContract TensorContract,
    string QualityProfileVersion,
    string MinimumApplicationVersion);
