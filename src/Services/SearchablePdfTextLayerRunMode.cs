/*
 * Chooses between two text-layer run modes; PreserveLines is the default value.
 */
namespace BraroFen.Services;

public enum SearchablePdfTextLayerRunMode
{
    PreserveLines,
    CompactWords
}
