/*
 * Builds an FTP deployment target from publish-settings XML. FTPS is chosen only when the
 * profile's scheme is exactly "ftps", compared case-sensitively; any other value gives plain FTP.
 */
using GarteBex.Windows.Installer.PublishSettings;

namespace GarteBex.Windows.Installer.Deployment;

public static class PublishSettingsDeploymentFactory
{
    public static IDeploymentTarget CreateFtpTarget(string publishSettingsXml)
    {
        var profile = PublishSettingsReader.ReadFtpProfile(publishSettingsXml);

        return new FtpDeploymentTarget(
            host: profile.Host,
            port: profile.Port,
            username: profile.Username,
            password: profile.Password,
            remoteRoot: profile.RemoteRootPath,
            useFtps: profile.Scheme == "ftps");
    }
}
