using System.Buffers;
using System.Security.Cryptography;

namespace BraroFen.Services;

internal sealed record TesseractCliRuntimeResolution(
    string RuntimeDirectory,
    string ExecutablePath,
    string? Version,
    string? OrientationDataPath,
    IReadOnlyDictionary<string, string> CompanionDataPaths);

internal sealed record TesseractCliCompanionDataExpectation(
    string Code,
    string Commit,
    string RelativePath,
    long Length,
    string Sha256);
