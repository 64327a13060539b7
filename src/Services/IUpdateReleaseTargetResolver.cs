/*
 * Picks a release target string from an update manifest.
 */
using BraroFen.Models;

namespace BraroFen.Services;

public interface IUpdateReleaseTargetResolver
{
    string Resolve(UpdateManifest manifest);
}
