/*
 * Holds hub settings for a profile: two optional string values, a list of key/value property
 * entries, and a list of connectors, each a string-to-string dictionary.
 */
namespace GarteBex.Windows.Installer.Profile;

public sealed class HubSettingsProfile
{
    public string? TokenValidatorRestFrontage { get; set; }

    public string? MaxNumberOfNotificationsSendedToSession { get; set; }

    public List<HubPropertyEntry> Properties { get; set; } = new();

    public List<ConnectorProfile> Connectors { get; set; } = new();
}

public sealed class HubPropertyEntry
{
    public string Key { get; set; } = string.Empty;

    public string? Value { get; set; }
}

public sealed class ConnectorProfile : Dictionary<string, string>
{
}
