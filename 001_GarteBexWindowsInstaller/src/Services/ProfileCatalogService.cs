/*
 * Manages profile JSON files in a fixed folder under the user's local application data. It lists
 * them newest first, loads and saves them through the profile store, deletes and renames them, and
 * picks a free file name for a profile name. GetUniqueProfilePath only checks that a path is free
 * at call time and creates no file. Summaries for the list come from ProfileDescriptor.
 */
using GarteBex.Windows.Installer.Profile;

namespace GarteBex.Windows.Installer.Services;

public sealed class ProfileCatalogService
{
    private readonly InstallationProfileStore _store = new();

    public string ProfilesDirectory { get; }

    public ProfileCatalogService()
    {
        ProfilesDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ImmersiveInstaller",
            "profiles");

        Directory.CreateDirectory(ProfilesDirectory);
    }

    public List<ProfileDescriptor> ListProfiles()
    {
        Directory.CreateDirectory(ProfilesDirectory);

        // Files are ordered newest first by last write time; files that fail to load are skipped
        // silently, so a corrupt profile just disappears from the list.
        var files = Directory.GetFiles(ProfilesDirectory, "*.json", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToList();

        var results = new List<ProfileDescriptor>();

        foreach (var file in files)
        {
            try
            {
                var profile = _store.Load(file);
                results.Add(ProfileDescriptor.FromProfile(profile, file));
            }
            catch
            {
                // Skip invalid/corrupt profile files
            }
        }

        return results;
    }

    public InstallationProfile Load(string filePath)
    {
        return _store.Load(filePath);
    }

    public void Save(InstallationProfile profile, string filePath)
    {
        _store.Save(profile, filePath);
    }

    /// <summary>
    /// Deleting a path that does not exist does nothing.
    /// </summary>
    public static void Delete(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    public string Rename(string currentFilePath, string newProfileName)
    {
        // The new path is picked while the current file still exists, so renaming "Prod.json" to
        // the name Prod yields "Prod (2).json".
        var newFilePath = GetUniqueProfilePath(newProfileName);

        Directory.CreateDirectory(ProfilesDirectory);

        if (!File.Exists(currentFilePath))
        {
            throw new FileNotFoundException("Profile file not found.", currentFilePath);
        }

        File.Move(currentFilePath, newFilePath);
        return newFilePath;
    }

    public string GetUniqueProfilePath(string profileName)
    {
        Directory.CreateDirectory(ProfilesDirectory);

        var fileNameBase = SanitizeFileName(profileName);
        if (string.IsNullOrWhiteSpace(fileNameBase))
        {
            // A name with nothing valid left falls back to "profile-" plus the local time
            // formatted as yyyyMMdd-HHmmss.
            fileNameBase = $"profile-{DateTime.Now:yyyyMMdd-HHmmss}";
        }

        var fullPath = Path.Combine(ProfilesDirectory, $"{fileNameBase}.json");

        if (!File.Exists(fullPath))
        {
            return fullPath;
        }

        // Tries "name (2).json" through "name (199).json", so with Prod.json and Prod (2).json
        // taken, Prod gets "Prod (3).json". If all of these are taken, a GUID suffix ends the
        // search.
        for (var i = 2; i < 200; i++)
        {
            fullPath = Path.Combine(ProfilesDirectory, $"{fileNameBase} ({i}).json");
            if (!File.Exists(fullPath))
            {
                return fullPath;
            }
        }

        return Path.Combine(ProfilesDirectory, $"{fileNameBase}-{Guid.NewGuid():N}.json");
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Drops the characters the platform forbids in file names, then trims; on Windows " Q3:
        // prod " becomes "Q3 prod".
        var chars = name.Where(c => !invalid.Contains(c)).ToArray();
        return new string(chars).Trim();
    }
}

public sealed class ProfileDescriptor
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string ProductsSummary { get; set; } = string.Empty;
    public string DeploymentSummary { get; set; } = string.Empty;
    public DateTime LastWriteTimeLocal { get; set; }

    /// <summary>
    /// Falls back to the file name without its extension when the profile has no name, and shows
    /// "Unknown" when Deployment is null.
    /// </summary>
    public static ProfileDescriptor FromProfile(InstallationProfile profile, string filePath)
    {
        return new ProfileDescriptor
        {
            Name = string.IsNullOrWhiteSpace(profile.Name)
                ? Path.GetFileNameWithoutExtension(filePath)
                : profile.Name,
            FilePath = filePath,
            ProductsSummary = profile.SelectedProduct!,
            DeploymentSummary = profile.Deployment?.Mode.ToString() ?? "Unknown",
            LastWriteTimeLocal = File.GetLastWriteTime(filePath)
        };
    }
}
