/*
 * Runs InstallationPipeline end to end. Packages are uploaded to a blob container in the shared
 * emulator, and each app is deployed to a local folder or to the FTP server. The manifest lists
 * web and api, but only web.zip is uploaded, so api fails while web installs. This checks
 * per-package error reporting, reuse of the download cache and replacement of a cached zip by a
 * newer blob. A separate test checks the downloader's minimum size.
 */
using System.Text.Json.Nodes;
using GarteBex.Windows.Installer.Deployment;
using GarteBex.Windows.Installer.Download;
using GarteBex.Windows.Installer.Manifest;
using GarteBex.Windows.Installer.Pipeline;
using GarteBex.Windows.Installer.Profile;
using GarteBex.Windows.Installer.Services;

namespace GarteBex.Tests;

/// <summary>
/// Shares one AzuriteFixture with the other classes in this collection.
/// </summary>
[Collection("Azurite")]
public class PipelineTests : IClassFixture<FtpServerFixture>
{
    private readonly AzuriteFixture _azurite;
    private readonly FtpServerFixture _ftp;

    public PipelineTests(AzuriteFixture azurite, FtpServerFixture ftp)
    {
        _azurite = azurite;
        _ftp = ftp;
    }

    private (InstallerManifest Manifest, InstallationProfile Profile) Seed(string containerName)
    {
        var container = _azurite.Container(containerName);
        // TestFiles.Zip adds bin/payload.bin, which keeps the zip above the downloader's 5000-byte
        // floor.
        container.GetBlobClient("web.zip").Upload(new BinaryData(TestFiles.Zip(
            ("appsettings.json", """{ "ConnectionStrings": { "Main": "shipped" }, "Other": 1 }"""),
            ("index.html", "<h1>web</h1>"))), overwrite: true);

        var manifestPath = Path.GetTempFileName();
        // With $$ the single braces are JSON text and {{...}} interpolates. api.zip is never
        // uploaded.
        File.WriteAllText(manifestPath, $$"""
            { "version": 1, "blob": { "baseUri": "{{container.Uri}}", "packages": [
              { "appId": "web", "zipFileName": "web.zip", "stagingFolderName": "web",
                "configArtifacts": [ { "artifactType": "Json", "relativePathInPackage": "appsettings.json",
                                       "jsonRules": [ { "ruleType": "ConnectionStrings" }, { "ruleType": "IOSettings" } ] } ] },
              { "appId": "api", "zipFileName": "api.zip", "stagingFolderName": "api" } ] } }
            """);

        var profile = new InstallationProfile();
        profile.Applications["web"] = new ApplicationProfile
        {
            ConnectionStrings = new() { ["Main"] = "Server=db" },
            IOSettings = new IOSettingsProfile { ["InputFolder"] = "/data/in" }
        };
        return (new ManifestLoader().Load(manifestPath), profile);
    }

    private static InstallerOptions Options(params string[] appIds)
    {
        // Each call gets fresh cache and staging folders.
        var work = Directory.CreateTempSubdirectory("gbx-pipeline-").FullName;
        return new InstallerOptions
        {
            CacheDirectory = Path.Combine(work, "cache"),
            StagingDirectory = Path.Combine(work, "staging"),
            SelectedAppIds = appIds.ToList()
        };
    }

    [Fact]
    public async Task RunAsync_installs_from_blob_storage_to_folders_and_reports_each_package()
    {
        var (manifest, profile) = Seed("pipeline");
        var options = Options("web", "api");
        var targets = Directory.CreateTempSubdirectory("gbx-targets-").FullName;
        var reports = new List<InstallerProgress>();
        // Every Run reuses the same options object, so later runs see the cache left by earlier
        // ones.
        Task<InstallerResult> Run() => new InstallationPipeline().RunAsync(manifest, profile,
            appId => new FileSystemDeploymentTarget(Path.Combine(targets, appId)), options, reports.Add, CancellationToken.None);

        var result = await Run();

        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(targets, "web", "appsettings.json")))!;
        Assert.Equal("Server=db", (string?)config["ConnectionStrings"]!["Main"]);
        Assert.Equal("/data/in", (string?)config["IOSettings"]!["InputFolder"]);
        Assert.Equal(1, (int)config["Other"]!);
        Assert.True(File.Exists(Path.Combine(targets, "web", "bin", "payload.bin")));
        // Distinct keeps the first-seen order, so this also asserts the order of the steps.
        Assert.Equal(new[] { "Download", "Extract", "Configure", "Deploy" },
            reports.Where(r => r.AppId == "web").Select(r => r.Step).Distinct());

        Assert.False(result.Success);
        // api's failure is reported once with its id as a prefix and does not stop web from
        // installing.
        Assert.StartsWith("[api]", Assert.Single(result.Errors));
        Assert.Contains(reports, r => r.AppId == "api" && r.Step == "Error");

        reports.Clear();
        options.SelectedAppIds = new() { "web" };
        result = await Run();
        Assert.True(result.Success);
        // The second run finds the cached zip and reports it as up to date instead of downloading
        // it again.
        Assert.Contains(reports, r => r.Step == "Download" && r.Message.Contains("already up to date"));

        // A newer package under the same name replaces a cached copy from earlier.
        File.SetLastWriteTimeUtc(Path.Combine(options.CacheDirectory, "web.zip"), DateTime.UtcNow.AddMinutes(-5));
        _azurite.Container("pipeline").GetBlobClient("web.zip").Upload(new BinaryData(TestFiles.Zip(
            ("appsettings.json", "{}"), ("index.html", "<h1>v2</h1>"))), overwrite: true);
        result = await Run();
        Assert.True(result.Success, string.Join("\n", result.Errors));
        Assert.Equal("<h1>v2</h1>", File.ReadAllText(Path.Combine(targets, "web", "index.html")));
    }

    [Fact]
    public async Task BlobPackageDownloader_refuses_content_under_5000_bytes()
    {
        var container = _azurite.Container("small");
        // 4999 bytes, one below the limit.
        container.GetBlobClient("tiny.zip").Upload(new BinaryData(new byte[4999]), overwrite: true);
        var local = Path.Combine(Directory.CreateTempSubdirectory("gbx-small-").FullName, "tiny.zip");

        await Assert.ThrowsAsync<InvalidOperationException>(() => BlobPackageDownloader.DownloadIfNeededAsync(
            new RemotePackage { FileName = "tiny.zip", Url = $"{container.Uri}/tiny.zip" }, local, (_, _) => { }));
        // A refused download leaves no local file behind.
        Assert.False(File.Exists(local));
    }

    [Fact]
    public async Task RunAsync_on_ftp_reports_the_clean_without_calling_it_uploading()
    {
        var (manifest, profile) = Seed("pipeline-ftp");
        Directory.CreateDirectory(Path.Combine(_ftp.WorkDirectory, "pipeline", "web"));
        // A stale file already on the server that the deploy must remove.
        File.WriteAllText(Path.Combine(_ftp.WorkDirectory, "pipeline", "web", "stale.txt"), "stale");
        var reports = new List<InstallerProgress>();

        var result = await new InstallationPipeline().RunAsync(manifest, profile,
            appId => new FtpDeploymentTarget("127.0.0.1", _ftp.Port, FtpServerFixture.User, FtpServerFixture.Password, $"/pipeline/{appId}", false),
            Options("web"), reports.Add, CancellationToken.None);

        Assert.True(result.Success, string.Join("\n", result.Errors));
        Assert.False(File.Exists(Path.Combine(_ftp.WorkDirectory, "pipeline", "web", "stale.txt")));
        Assert.True(File.Exists(Path.Combine(_ftp.WorkDirectory, "pipeline", "web", "index.html")));
        Assert.DoesNotContain(reports, r => r.Message.Contains("stale.txt"));
        Assert.Contains(reports, r => r.Message == "Uploading index.html");
    }
}
