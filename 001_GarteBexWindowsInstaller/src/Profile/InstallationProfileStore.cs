/*
 * Saves a profile as indented JSON, overwriting the file, and loads it back; a file holding JSON
 * null yields an empty profile. Under the General defaults, names match the C# properties
 * case-sensitively.
 */
using System.Text.Json;

namespace GarteBex.Windows.Installer.Profile;

public sealed class InstallationProfileStore
{
    private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true
    };

    public void Save(InstallationProfile profile, string filePath)
    {
        var json = JsonSerializer.Serialize(profile, _options);
        File.WriteAllText(filePath, json);
    }

    public InstallationProfile Load(string filePath)
    {
        var json = File.ReadAllText(filePath);
        return JsonSerializer.Deserialize<InstallationProfile>(json, _options)
            ?? new InstallationProfile();
    }
}
