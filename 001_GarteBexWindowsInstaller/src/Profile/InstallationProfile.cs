/*
 * Describes a saved installation profile: a name, an optional selected product, and
 * per-application settings keyed by string. Its deployment section chooses file-system, FTP or
 * publish-settings mode and holds one optional sub-profile per mode. The mode enum is read and
 * written as its member name.
 */
using System.Text.Json.Serialization;

namespace GarteBex.Windows.Installer.Profile;

public sealed class InstallationProfile
{
    public string Name { get; set; } = string.Empty;

    public string? SelectedProduct { get; set; }

    public DeploymentProfile Deployment { get; set; } = new();

    public Dictionary<string, ApplicationProfile> Applications { get; set; } = new();
}

public sealed class DeploymentProfile
{
    public DeploymentMode Mode { get; set; }

    public FileSystemDeploymentProfile? FileSystem { get; set; }

    public FtpDeploymentProfile? Ftp { get; set; }

    public PublishSettingsDeploymentProfile? PublishSettings { get; set; }

    /// <summary>
    /// Creates only the sub-profile that matches Mode, and only when it is null, leaving an
    /// existing one and those of other modes untouched. For example, Mode Ftp with Ftp null gets a
    /// fresh FtpDeploymentProfile whose port is 21.
    /// </summary>
    public void EnsureModeSubProfile()
    {
        switch (Mode)
        {
            case DeploymentMode.FileSystem:
                FileSystem ??= new FileSystemDeploymentProfile();
                break;
            case DeploymentMode.Ftp:
                Ftp ??= new FtpDeploymentProfile();
                break;
            case DeploymentMode.PublishSettings:
                PublishSettings ??= new PublishSettingsDeploymentProfile();
                break;
        }
    }
}

public sealed class FileSystemDeploymentProfile
{
    public string TargetDirectory { get; set; } = string.Empty;
}

public sealed class ApplicationProfile
{
    /// <summary>
    /// Each section is nullable, so an application profile can carry any mix of connection strings,
    /// IO, logs and hub settings, or text content.
    /// </summary>
    public Dictionary<string, string>? ConnectionStrings { get; set; }

    public IOSettingsProfile? IOSettings { get; set; }

    public LogsSettingsProfile? LogsSettings { get; set; }

    public HubSettingsProfile? HubSettings { get; set; }

    public string? TextContent { get; set; }
}

[JsonConverter(typeof(JsonStringEnumConverter<DeploymentMode>))]
public enum DeploymentMode
{
    FileSystem,
    Ftp,
    PublishSettings
}

public sealed class FtpDeploymentProfile
{
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 21;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string RemoteRoot { get; set; } = string.Empty;

    public bool UseFtps { get; set; }
}

public sealed class IOSettingsProfile : Dictionary<string, string>
{
}

public sealed class LogsSettingsProfile : Dictionary<string, string>
{
}
