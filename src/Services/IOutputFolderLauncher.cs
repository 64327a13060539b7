/*
 * Opens folders; revealing a file reports false unless an implementer overrides it.
 */
namespace BraroFen.Services;

public interface IOutputFolderLauncher
{
    bool OpenFolder(string folderPath);

    bool RevealFile(string filePath) => false;
}
