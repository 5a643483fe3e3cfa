/*
 * Runs a full deployment on any target by emptying it first and then copying the staging folder
 * into it.
 */
using System;
using System.Threading.Tasks;

namespace GarteBex.Windows.Installer.Deployment;

public sealed class PackageDeployer
{
    public async Task DeployAsync(IDeploymentTarget target, string stagingDirectory)
    {
        // A failed clean throws before any upload. On an FTP target the emptied root makes every
        // file look new, so the deploy step uploads all of them.
        await target.CleanAsync();
        await target.DeployAsync(stagingDirectory);
    }
}

public interface IDeploymentTarget
{
    event EventHandler<DeploymentProgressEventArgs>? ProgressChanged;

    Task CleanAsync();

    Task DeployAsync(string stagingDirectory);
}
