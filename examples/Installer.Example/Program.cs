// The caller's part of the library: install the packages of a manifest, or fetch the product catalogue.
using GarteBex.Windows.Installer.Deployment;
using GarteBex.Windows.Installer.Pipeline;
using GarteBex.Windows.Installer.Profile;
using GarteBex.Windows.Installer.Services;
using ImmersiveDemoBuilder.Components.Services;
using ImmersiveDemoBuilder.Configuration;

// List patterns pick the command by its first word and its exact argument count. Anything else
// prints usage and exits with 2.
switch (args)
{
    case ["install", var manifestPath, var profilePath]:
        return await Install(manifestPath, profilePath);
    case ["products", var baseAddress, var productsPath, var folder]:
        return await Products(baseAddress, productsPath, folder);
    default:
        Console.Error.WriteLine("usage: install <manifest.json> <profile.json>");
        Console.Error.WriteLine("       products <baseAddress> <productsPath> <folder>");
        return 2;
}

static async Task<int> Install(string manifestPath, string profilePath)
{
    var manifest = new ManifestLoader().Load(manifestPath);
    var profile = new ProfileCatalogService().Load(profilePath);
    var deployment = profile.Deployment;
    // This runs before CreateTarget, which dereferences the chosen mode's sub-profile with the
    // null-forgiving operator.
    deployment.EnsureModeSubProfile();

    // Builds one target for each app. FTP appends the AppId to the remote root after trimming its
    // trailing slash, so "/site/" and "web" give "/site/web". PublishSettings ignores the AppId,
    // so every app goes to the same publish URL. Every other mode uses a per-app folder under
    // TargetDirectory.
    IDeploymentTarget CreateTarget(string appId) => deployment.Mode switch
    {
        DeploymentMode.Ftp => new FtpDeploymentTarget(deployment.Ftp!.Host, deployment.Ftp.Port, deployment.Ftp.Username,
            deployment.Ftp.Password, $"{deployment.Ftp.RemoteRoot.TrimEnd('/')}/{appId}", deployment.Ftp.UseFtps),
        DeploymentMode.PublishSettings => PublishSettingsDeploymentFactory.CreateFtpTarget(
            File.ReadAllText(deployment.PublishSettings!.PublishSettingsPath)),
        _ => new FileSystemDeploymentTarget(Path.Combine(deployment.FileSystem!.TargetDirectory, appId))
    };

    // The cache and staging folders are at a fixed temp location, so they carry over between runs.
    var work = Path.Combine(Path.GetTempPath(), "gartebex-installer");
    var options = new InstallerOptions
    {
        CacheDirectory = Path.Combine(work, "cache"),
        StagingDirectory = Path.Combine(work, "staging"),
        SelectedAppIds = manifest.Blob.Packages.Select(p => p.AppId).ToList()
    };

    var result = await new InstallationPipeline().RunAsync(manifest, profile, CreateTarget, options,
        p => Console.WriteLine($"[{p.AppId}] {p.Step} {p.Percent:0}% {p.Message}"), CancellationToken.None);

    result.Errors.ForEach(Console.Error.WriteLine);
    // Exit code 0 means every package succeeded. 1 means at least one error was printed above.
    return result.Success ? 0 : 1;
}

static async Task<int> Products(string baseAddress, string productsPath, string folder)
{
    // Sets the downloader's static settings, which GetRemoteProductsAsync then uses.
    BlobProductDownloader.Initialize(new BlobStorageOptions { AzureBlobBaseUrl = baseAddress, ProductsPath = productsPath });
    Directory.CreateDirectory(folder);

    foreach (var product in await BlobProductDownloader.GetRemoteProductsAsync())
    {
        Console.WriteLine($"{product.FileName}  version {product.Version ?? "-"}  last modified {product.AzureLastModified}");
        // The percent argument of the progress callback is ignored here. Only the messages are
        // printed.
        await BlobProductDownloader.DownloadIfNeededAsync(product, Path.Combine(folder, product.FileName),
            (message, _) => Console.WriteLine($"  {message}"));
    }

    return 0;
}
