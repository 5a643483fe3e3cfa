/*
 * Tests three things without any server. The profile applier merges JSON sections, replaces text
 * and needs every artifact file to exist. A file-system deploy swaps the target's old content for
 * the staged tree. The publish-settings reader picks out the FTP profile and rejects XML that
 * lacks a usable one.
 */
using System.Text.Json.Nodes;
using GarteBex.Windows.Installer.Configuration;
using GarteBex.Windows.Installer.Deployment;
using GarteBex.Windows.Installer.Manifest;
using GarteBex.Windows.Installer.Profile;
using GarteBex.Windows.Installer.PublishSettings;

namespace GarteBex.Tests;

public class ConfigurationAndDeploymentTests
{
    [Fact]
    public void Apply_merges_json_sections_replaces_text_and_needs_each_artifact()
    {
        var staging = Directory.CreateTempSubdirectory("gbx-config-").FullName;
        // Seeds an extra key in ConnectionStrings, a HubSettings section and an unrelated
        // top-level key. The asserts below check that the merge leaves each of these as it was.
        File.WriteAllText(Path.Combine(staging, "appsettings.json"),
            """{ "ConnectionStrings": { "Main": "old", "Audit": "kept" }, "HubSettings": { "Port": 5 }, "Other": 1 }""");
        File.WriteAllText(Path.Combine(staging, "motd.txt"), "shipped");
        var package = new PackageDescriptor
        {
            AppId = "web",
            ConfigArtifacts =
            {
                new ConfigArtifactDescriptor
                {
                    // LogsSettings has no section in the file, so the applier must create one.
                    // HubSettings has a rule but no profile data.
                    ArtifactType = ConfigArtifactType.Json,
                    RelativePathInPackage = "appsettings.json",
                    JsonRules = { new() { RuleType = JsonRuleType.ConnectionStrings }, new() { RuleType = JsonRuleType.LogsSettings }, new() { RuleType = JsonRuleType.HubSettings } }
                },
                new ConfigArtifactDescriptor
                {
                    ArtifactType = ConfigArtifactType.Text,
                    RelativePathInPackage = "motd.txt",
                    TextRules = { new() { RuleType = TextRuleType.ReplaceContent } }
                }
            }
        };
        var profile = new InstallationProfile();
        profile.Applications["web"] = new ApplicationProfile
        {
            ConnectionStrings = new() { ["Main"] = "Server=db;Database=web" },
            LogsSettings = new LogsSettingsProfile { ["Level"] = "Debug" },
            TextContent = "configured"
        };

        new PackageProfileApplier().Apply(staging, package, profile);

        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(staging, "appsettings.json")))!;
        Assert.Equal("Server=db;Database=web", (string?)json["ConnectionStrings"]!["Main"]);
        Assert.Equal("kept", (string?)json["ConnectionStrings"]!["Audit"]);
        Assert.Equal("Debug", (string?)json["LogsSettings"]!["Level"]);
        // HubSettings keeps its shipped value because the profile sets no HubSettings.
        Assert.Equal("""{"Port":5}""", json["HubSettings"]!.ToJsonString());
        Assert.Equal(1, (int)json["Other"]!);
        Assert.Equal("configured", File.ReadAllText(Path.Combine(staging, "motd.txt")));

        // With motd.txt gone, Apply is expected to fail with FileNotFoundException rather than
        // create the file.
        File.Delete(Path.Combine(staging, "motd.txt"));
        Assert.Throws<FileNotFoundException>(() => new PackageProfileApplier().Apply(staging, package, profile));
    }

    [Fact]
    public async Task FileSystem_deploy_replaces_the_old_content_with_the_staged_tree()
    {
        var staging = TestFiles.StagedTree();
        var target = Directory.CreateTempSubdirectory("gbx-target-").FullName;
        Directory.CreateDirectory(Path.Combine(target, "old-folder"));
        File.WriteAllText(Path.Combine(target, "old-folder", "old.txt"), "old");
        File.WriteAllText(Path.Combine(target, "old.txt"), "old");

        await new PackageDeployer().DeployAsync(new FileSystemDeploymentTarget(target), staging);

        Assert.False(File.Exists(Path.Combine(target, "old.txt")));
        Assert.False(Directory.Exists(Path.Combine(target, "old-folder")));
        // Empty folders are carried over too. AssertSameFiles compares only files, so this is
        // checked separately.
        Assert.True(Directory.Exists(Path.Combine(target, "empty")));
        TestFiles.AssertSameFiles(staging, target);
    }

    [Fact]
    public void ReadFtpProfile_reads_the_ftp_profile_and_refuses_xml_without_one()
    {
        // Only the FTP entry counts. The MSDeploy profile listed before it is skipped.
        var profile = PublishSettingsReader.ReadFtpProfile("""
            <publishData>
              <publishProfile publishMethod="MSDeploy" publishUrl="https://web.example:443" userName="x" userPWD="y" />
              <publishProfile publishMethod="FTP" publishUrl="ftps://ftp.example:2121/site/wwwroot" userName="site\deploy" userPWD="pw" />
            </publishData>
            """);

        // The URL is split into scheme, host, explicit port and path.
        Assert.Equal(("ftps", "ftp.example", 2121, "/site/wwwroot"), (profile.Scheme, profile.Host, profile.Port, profile.RemoteRootPath));
        // The backslash in the user name is kept as it is.
        Assert.Equal(("site\\deploy", "pw"), (profile.Username, profile.Password));
        // An ftp URL without a port gets 21.
        Assert.Equal(21, PublishSettingsReader.ReadFtpProfile("""<publishData><publishProfile publishMethod="FTP" publishUrl="ftp://h/r" /></publishData>""").Port);

        // XML with no FTP profile is rejected.
        Assert.Throws<InvalidOperationException>(() => PublishSettingsReader.ReadFtpProfile(
            """<publishData><publishProfile publishMethod="MSDeploy" publishUrl="https://web.example" /></publishData>"""));
        // An FTP profile without a publishUrl is rejected.
        Assert.Throws<InvalidOperationException>(() => PublishSettingsReader.ReadFtpProfile(
            """<publishData><publishProfile publishMethod="FTP" userName="u" /></publishData>"""));
    }
}
