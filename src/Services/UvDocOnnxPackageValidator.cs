/*
 * Checks an installed UVDoc model by running one dewarp on a synthetic page and checking the shape
 * of the output. The engine comes from the injected factory, or from OnnxUvDocEngineFactory when
 * none is given, and it is disposed when the method ends. Any inconsistent output throws
 * InvalidDataException.
 */
using BraroFen.Models;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading;

namespace BraroFen.Services;

public sealed class UvDocOnnxPackageValidator : IDocumentCorrectionEnginePackageValidator
{
    private readonly IDocumentDewarpEngineFactory engineFactory;
    public UvDocOnnxPackageValidator(IDocumentDewarpEngineFactory? engineFactory = null)
    {
        this.engineFactory = engineFactory ?? new OnnxUvDocEngineFactory();
    }

    public async Task ValidateAsync(string modelPath, DocumentCorrectionEnginePackage package, CancellationToken cancellationToken = default)
    {
        using var engine = engineFactory.Create(modelPath, package.Version);
        // The buffer holds 600 × 800 × 3 bytes of light gray (244).
        var rgb = new byte[600 * 800 * 3];
        Array.Fill(rgb, (byte)244);
        // For each (x, y) in the loop range that lies on the range's edge or in the striped band,
        // the three bytes at (x * 600 + y) * 3 are set to 30.
        for (int y=35; y<565; y++) for (int x=40; x<760; x++)
        {
            if (y == 35 || y == 564 || x == 40 || x == 759 || ((x % 52) is >= 24 and <= 27 && y is >= 90 and <= 510))
            { var offset = (x * 600 + y) * 3; rgb[offset] = rgb[offset+1] = rgb[offset+2] = 30; }
        }
        var result = await engine.DewarpAsync(new DocumentDewarpRequest(rgb, Width: 600, Height: 800), cancellationToken).ConfigureAwait(false);
        // The preview and point buffers must match their stated dimensions, every point must be
        // finite, and the engine must report the mesh as safe.
        if (result.PreviewRgb24Pixels.Length != result.PreviewWidth * result.PreviewHeight * 3
            || result.Points2D.Length != result.GridHeight * result.GridWidth * 2
            || result.Points2D.Any(value => !float.IsFinite(value)) || !result.IsMeshSafe)
            throw new InvalidDataException("The UVDoc model failed its semantic installation self-test.");
    }
}
