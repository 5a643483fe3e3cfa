/*
 * Unpacks a ZIP package into a named folder under a staging root and returns that folder's path.
 * Any earlier folder of that name is deleted first, so the result holds only this package's files.
 */
using System.IO.Compression;

namespace GarteBex.Windows.Installer.Extraction;

public sealed class PackageExtractor
{
    public string ExtractToStaging(string zipFilePath, string stagingRootDirectory, string stagingFolderName)
    {
        if (!File.Exists(zipFilePath))
        {
            throw new FileNotFoundException("ZIP package not found.", zipFilePath);
        }

        Directory.CreateDirectory(stagingRootDirectory);

        var extractDir = Path.Combine(stagingRootDirectory, stagingFolderName);

        if (Directory.Exists(extractDir))
        {
            Directory.Delete(extractDir, recursive: true);
        }

        Directory.CreateDirectory(extractDir);

        ZipFile.ExtractToDirectory(zipFilePath, extractDir);
        return extractDir;
    }
}
