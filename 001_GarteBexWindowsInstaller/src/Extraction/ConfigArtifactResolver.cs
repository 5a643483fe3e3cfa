/*
 * Maps a config artifact's package-relative path onto a staging directory and returns the combined
 * path, throwing FileNotFoundException naming the relative path when no file exists there.
 */
using GarteBex.Windows.Installer.Manifest;

namespace GarteBex.Windows.Installer.Extraction;

public sealed class ConfigArtifactResolver
{
    public string ResolveArtifactPath(string stagingDirectory, ConfigArtifactDescriptor artifact)
    {
        var fullPath = Path.Combine(stagingDirectory, artifact.RelativePathInPackage);

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException(
                $"Configuration artifact not found: {artifact.RelativePathInPackage}",
                fullPath);
        }

        return fullPath;
    }
}
