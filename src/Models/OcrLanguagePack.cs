/*
 * Describes one OCR language pack: its download source, expected size and SHA-256 hash, and its
 * local install state. It also has helpers to fall back to a single source URL and to copy the
 * pack with new local fields.
 */
using System.Text.Json.Serialization;

namespace BraroFen.Models;

public sealed record OcrLanguagePack(
    string DisplayName,
    string TrainedDataCode,
    string PinnedRawUrl,
    long ExpectedSize,
    string Sha256,
    string InstalledPath,
    string InstalledVersionOrCommit,
    OcrLanguageInstallState InstallState,
    IReadOnlyList<string>? SourceUrls = null)
{
    [JsonIgnore]
    public bool IsInstalled => InstallState == OcrLanguageInstallState.Installed;

    [JsonIgnore]
    public IReadOnlyList<string> EffectiveSourceUrls => SourceUrls is { Count: > 0 }
        ? SourceUrls
        : [PinnedRawUrl];

    public OcrLanguagePack WithLocalState(
        string installedPath,
        string installedVersionOrCommit,
        OcrLanguageInstallState installState)
    {
        return this with
        {
            InstalledPath = installedPath,
            InstalledVersionOrCommit = installedVersionOrCommit,
            InstallState = installState
        };
    }
}
