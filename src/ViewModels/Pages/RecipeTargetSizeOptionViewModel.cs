/*
 * Pairs a display label with a target size kept both in bytes and in whole megabytes, where one
 * megabyte is 1024 × 1024 bytes.
 */
namespace BraroFen.ViewModels.Pages;

public sealed class RecipeTargetSizeOptionViewModel
{
    public RecipeTargetSizeOptionViewModel(string label, int megabytes) : this(label, megabytes * 1024L * 1024L)
    {
        Megabytes = megabytes;
    }

    public RecipeTargetSizeOptionViewModel(string label, long bytes)
    {
        Label = label;
        Bytes = bytes;
        // Rounds to the nearest whole megabyte: for example, 1572864 bytes gives 1.5, which rounds
        // to 2.
        Megabytes = (int)Math.Round(bytes / 1024d / 1024d);
    }

    public string Label { get; }

    public int Megabytes { get; }

    public long Bytes { get; }

    public override string ToString()
    {
        return Label;
    }
}
