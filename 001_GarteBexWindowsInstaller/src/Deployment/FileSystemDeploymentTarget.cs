/*
 * Deploys to a local or network folder by emptying it and copying the staging tree over it. The
 * work is synchronous and the methods return already completed tasks. This class never raises
 * ProgressChanged.
 */
using System.IO;
using System.Threading.Tasks;

namespace GarteBex.Windows.Installer.Deployment;

public sealed class FileSystemDeploymentTarget : IDeploymentTarget
{
    private readonly string _targetDirectory;

    public FileSystemDeploymentTarget(string targetDirectory)
    {
        _targetDirectory = targetDirectory;
    }

    public event System.EventHandler<DeploymentProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Creates the folder when it is missing so a first deployment does not fail. It then deletes
    /// every subfolder recursively and every top-level file, leaving the folder itself in place.
    /// </summary>
    public Task CleanAsync()
    {
        Directory.CreateDirectory(_targetDirectory);

        foreach (var directory in Directory.GetDirectories(_targetDirectory))
            Directory.Delete(directory, recursive: true);

        foreach (var file in Directory.GetFiles(_targetDirectory))
            File.Delete(file);

        return Task.CompletedTask;
    }

    public Task DeployAsync(string stagingDirectory)
    {
        CopyRecursive(stagingDirectory, _targetDirectory);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The target is created before anything is copied, so empty source subfolders are reproduced.
    /// A missing source throws DirectoryNotFoundException after the target already exists.
    /// </summary>
    private static void CopyRecursive(string source, string target)
    {
        Directory.CreateDirectory(target);

        foreach (var file in Directory.GetFiles(source))
        {
            var destFile = Path.Combine(target, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (var directory in Directory.GetDirectories(source))
        {
            var destDir = Path.Combine(target, Path.GetFileName(directory));
            CopyRecursive(directory, destDir);
        }
    }
}
