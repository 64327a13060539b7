/*
 * Creates an ONNX UVDoc dewarp engine for a given model path and version.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public sealed class OnnxUvDocEngineFactory : IDocumentDewarpEngineFactory
{
    public IDocumentDewarpEngine Create(string modelPath, string modelVersion)
        => new OnnxUvDocEngine(modelPath, modelVersion);
}
