/*
 * Records describe a pinned document-correction model: its input and output tensor names and
 * shapes, its download sources with the expected byte size and SHA-256 digest, and its runtime
 * status. A package holds one tensor contract, and a status record refers to one package. Computed
 * properties are kept out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace BraroFen.Models;

/// <summary>
/// Each shape belongs to the name just before it; the pinned shapes have four dimensions, such as
/// [1, 3, 1600, 1200].
/// </summary>
public sealed record DocumentCorrectionTensorContract(
    string SourceInputName,
    IReadOnlyList<int> SourceShape,
    string ResizedInputName,
    IReadOnlyList<int> ResizedShape,
    string UnwarpedOutputName,
    IReadOnlyList<int> UnwarpedShape,
    string PointsOutputName,
    IReadOnlyList<int> PointsShape);

public sealed record DocumentCorrectionEnginePackage(
    string ComponentId,
    string EngineId,
    string Version,
    string FileName,
    string UpstreamRepository,
    string UpstreamCommit,
    string License,
    long ExpectedSize,
    string Sha256,
    Uri PrimarySource,
    Uri FallbackSource,
    DocumentCorrectionTensorContract TensorContract,
    string QualityProfileVersion,
    string MinimumApplicationVersion)
{
    /// <summary>
    /// The size and digest constants declared below are compile-time values, so reading them here
    /// does not depend on the order of static initialization.
    /// </summary>
    public static DocumentCorrectionEnginePackage PinnedUvDoc { get; } =
        new(
            "document-correction",
            "uvdoc",
            "4c9b82b-r1",
            "taldetix-uvdoc-4c9b82b-r1.onnx",
            "https://github.com/tanguymagne/UVDoc",
            "4c9b82b537057aff2526e6dd118a847cdd072e82",
            "MIT",
            PinnedUvDocSize,
            PinnedUvDocSha256,
            new Uri("https://model-downloads.example/models/taldetix-uvdoc-4c9b82b-r1.onnx"),
            new Uri("https://engine-assets.example/releases/download/document-correction-uvdoc-4c9b82b-r1/taldetix-uvdoc-4c9b82b-r1.onnx"),
            new DocumentCorrectionTensorContract(
                "source",
                [1, 3, 1600, 1200],
                "resized",
                [1, 3, 712, 488],
                "unwarped",
                [1, 3, 1600, 1200],
                "points2d",
                [1, 2, 45, 31]),
            "1",
            "1.0.0");

    public const long PinnedUvDocSize = 31_603_582;
    public const string PinnedUvDocSha256 = "BE79E3B8ABDA13FA49112F6801B155EB3F8C7075A208BBE523AEED1EB8E6040A";

    [JsonIgnore]
    public IReadOnlyList<Uri> Sources => [PrimarySource, FallbackSource];
}

public sealed record DocumentCorrectionEngineStatus(
    DocumentCorrectionEngineState State,
    DocumentCorrectionEnginePackage Package,
    string? ModelPath,
    DateTimeOffset? LastVerifiedUtc,
    string? FailureCode = null)
{
    /// <summary>
    /// Not a positional parameter, so it is set only through an object initializer and is otherwise
    /// null.
    /// </summary>
    public string? ActiveVersion { get; init; }

    [JsonIgnore]
    public bool IsReady => State is DocumentCorrectionEngineState.Ready or DocumentCorrectionEngineState.Reserve;
}
