/*
 * Checks manifest loading and the on-disk profile catalogue. A valid manifest is read into typed
 * packages, artifacts and rules. Seven single-field corruptions of it, and a missing file, are
 * each rejected. The catalogue test points XDG_DATA_HOME at a temp folder, then saves, lists,
 * loads, renames and deletes profiles there.
 */
using System.Text.Json.Nodes;
using GarteBex.Windows.Installer.Manifest;
using GarteBex.Windows.Installer.Profile;
using GarteBex.Windows.Installer.Services;

namespace GarteBex.Tests;

public class ManifestAndProfileTests
{
    /// <summary>
    /// The valid baseline. Each corruption below changes exactly one field of it.
    /// </summary>
    private const string GoodManifest = """
        {
          "version": 2,
          "blob": {
            "baseUri": "http://127.0.0.1:1/packages",
            "packages": [
              {
                "appId": "web",
                "zipFileName": "web.zip",
                "stagingFolderName": "web",
                "configArtifacts": [
                  { "artifactType": "Json", "relativePathInPackage": "appsettings.json", "jsonRules": [ { "ruleType": "HubSettings" } ] },
                  { "artifactType": "Text", "relativePathInPackage": "motd.txt", "textRules": [ { "ruleType": "ReplaceContent" } ] }
                ]
              }
            ]
          }
        }
        """;

    private static string WriteTemp(string content)
    {
        // GetTempFileName creates an empty, uniquely named file that is then overwritten.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void Load_reads_a_good_manifest()
    {
        var manifest = new ManifestLoader().Load(WriteTemp(GoodManifest));

        Assert.Equal(2, manifest.Version);
        var package = Assert.Single(manifest.Blob.Packages);
        Assert.Equal(("web", "web.zip", "web"), (package.AppId, package.ZipFileName, package.StagingFolderName));
        Assert.Equal(ConfigArtifactType.Text, package.ConfigArtifacts[1].ArtifactType);
        Assert.Equal(JsonRuleType.HubSettings, package.ConfigArtifacts[0].JsonRules[0].RuleType);
        Assert.Equal(TextRuleType.ReplaceContent, package.ConfigArtifacts[1].TextRules[0].RuleType);
    }

    [Fact]
    public void Load_refuses_each_broken_rule_and_a_missing_file()
    {
        // Each of these on its own must make Load throw InvalidDataException. This covers a zero
        // version, a whitespace base URI, an empty package list, and empty id, zip name, staging
        // folder or artifact path.
        var breaks = new Action<JsonObject>[]
        {
            m => m["version"] = 0,
            m => m["blob"]!["baseUri"] = " ",
            m => m["blob"]!["packages"] = new JsonArray(),
            m => m["blob"]!["packages"]![0]!["appId"] = "",
            m => m["blob"]!["packages"]![0]!["zipFileName"] = "",
            m => m["blob"]!["packages"]![0]!["stagingFolderName"] = "",
            m => m["blob"]!["packages"]![0]!["configArtifacts"]![0]!["relativePathInPackage"] = "",
        };

        foreach (var breakRule in breaks)
        {
            // The manifest is re-parsed on each pass so the corruptions never add up.
            var manifest = JsonNode.Parse(GoodManifest)!.AsObject();
            breakRule(manifest);
            Assert.Throws<InvalidDataException>(() => new ManifestLoader().Load(WriteTemp(manifest.ToJsonString())));
        }

        // A missing file throws FileNotFoundException, not the validation error.
        Assert.Throws<FileNotFoundException>(() => new ManifestLoader().Load(Path.Combine(Path.GetTempPath(), "no-such-manifest.json")));
    }

    [Fact]
    public void Profile_catalogue_saves_lists_renames_and_deletes()
    {
        var dataHome = Directory.CreateTempSubdirectory("gbx-data-").FullName;
        // Redirects the catalogue into a temp folder. The next assert shows ProfilesDirectory
        // follows this variable.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        var catalogue = new ProfileCatalogService();
        Assert.StartsWith(dataHome, catalogue.ProfilesDirectory);

        var older = catalogue.GetUniqueProfilePath("Staging");
        catalogue.Save(new InstallationProfile { Name = "Staging", SelectedProduct = "Demo" }, older);
        // The write times are Staging at −5 min, corrupt.json at −1 min and Live at now.
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddMinutes(-5));

        var ftp = new InstallationProfile { Name = "Live", Deployment = { Mode = DeploymentMode.Ftp } };
        ftp.Deployment.EnsureModeSubProfile();
        var newer = catalogue.GetUniqueProfilePath("Live");
        catalogue.Save(ftp, newer);
        // A file that is not valid JSON must be left out of the listing instead of failing it.
        File.WriteAllText(Path.Combine(catalogue.ProfilesDirectory, "corrupt.json"), "{ not json");
        File.SetLastWriteTimeUtc(Path.Combine(catalogue.ProfilesDirectory, "corrupt.json"), DateTime.UtcNow.AddMinutes(-1));

        var listed = catalogue.ListProfiles();
        // Newest first, with the corrupt file skipped: Live, then Staging.
        Assert.Equal(new[] { "Live", "Staging" }, listed.Select(p => p.Name));
        Assert.Equal(("Ftp", "FileSystem", "Demo"), (listed[0].DeploymentSummary, listed[1].DeploymentSummary, listed[1].ProductsSummary));
        // After EnsureModeSubProfile in FTP mode, a saved and reloaded profile has FTP port 21.
        Assert.Equal(21, catalogue.Load(newer).Deployment.Ftp!.Port);

        var renamed = catalogue.Rename(older, "Live");
        // Live.json already exists, so renaming Staging to "Live" gives "Live (2).json" and
        // removes the old file.
        Assert.Equal(Path.Combine(catalogue.ProfilesDirectory, "Live (2).json"), renamed);
        Assert.False(File.Exists(older));

        ProfileCatalogService.Delete(renamed);
        Assert.Equal(new[] { "Live" }, catalogue.ListProfiles().Select(p => p.Name));
    }
}
