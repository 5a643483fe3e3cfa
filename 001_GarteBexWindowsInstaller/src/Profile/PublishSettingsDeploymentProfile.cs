/*
 * Holds the path to a publish settings file for deployment.
 */
namespace GarteBex.Windows.Installer.Profile;

public sealed class PublishSettingsDeploymentProfile
{
    public string PublishSettingsPath { get; set; } = string.Empty;
}
