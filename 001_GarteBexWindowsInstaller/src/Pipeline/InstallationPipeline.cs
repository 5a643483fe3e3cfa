/*
 * Runs the install for each manifest package whose appId is selected, in manifest order. For each
 * one it fetches the zip's Last-Modified by a HEAD request, downloads the zip into the cache when
 * needed, extracts it to staging, applies the profile's configuration, then cleans and deploys to
 * a target built for that appId. Every step reports progress through the caller's callback. The
 * target's own progress events are forwarded by a handler that reads the current package and the
 * callback from instance fields. A failing package is recorded in the result, and the loop goes on
 * to the next one.
 */
using GarteBex.Windows.Installer.Manifest;
using GarteBex.Windows.Installer.Profile;
using GarteBex.Windows.Installer.Deployment;
using GarteBex.Windows.Installer.Download;
using GarteBex.Windows.Installer.Configuration;
using GarteBex.Windows.Installer.Extraction;

namespace GarteBex.Windows.Installer.Pipeline;

public sealed class InstallationPipeline
{
    private readonly PackageExtractor _extractor = new();
    private readonly PackageProfileApplier _profileApplier = new();
    private readonly PackageDeployer _deployer = new();
    private static readonly HttpClient _http = new();

    public async Task<InstallerResult> RunAsync(
    InstallerManifest manifest,
    InstallationProfile profile,
    Func<string, IDeploymentTarget> targetFactory,
    InstallerOptions options,
    Action<InstallerProgress> reportProgress,
    CancellationToken cancellationToken)
    {
        // Starts as success; any package failure turns it false while later packages still run.
        var result = new InstallerResult { Success = true };
        IDeploymentTarget? target = null;

        Directory.CreateDirectory(options.CacheDirectory);
        Directory.CreateDirectory(options.StagingDirectory);

        // Kept in a field for OnTargetProgressChanged, together with _currentPackage, so one
        // instance can carry only one run at a time.
        _reportProgress = reportProgress;

        // Selection keeps manifest order; selected ids absent from the manifest are ignored, and a
        // package listed twice runs twice.
        var packages = manifest.Blob.Packages
            .Where(p => options.SelectedAppIds.Contains(p.AppId))
            .ToList();

        foreach (var pkg in packages)
        {
            _currentPackage = pkg;
            // This check sits outside the try, so a cancel ends the run at the next package. A
            // cancellation exception raised inside the try is first caught and recorded as that
            // package's error.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Trailing slashes are trimmed from the base, so a base ending in "/packages/"
                // with "app.zip" yields ".../packages/app.zip" with a single separator.
                var remote = new RemotePackage
                {
                    FileName = pkg.ZipFileName,
                    Url = $"{manifest.Blob.BaseUri.TrimEnd('/')}/{pkg.ZipFileName}"
                };

                // The server's Last-Modified makes the downloader replace a cached zip that a newer
                // package under the same name has superseded.
                using (var head = await _http.SendAsync(
                    new HttpRequestMessage(HttpMethod.Head, remote.Url), cancellationToken))
                    remote.LastModifiedUtc = head.Content.Headers.LastModified;

                var localZip = Path.Combine(options.CacheDirectory, pkg.ZipFileName);

                await BlobPackageDownloader.DownloadIfNeededAsync(remote, localZip, (msg, pct) =>
                {
                    reportProgress(new InstallerProgress
                    {
                        AppId = pkg.AppId,
                        Step = "Download",
                        Message = msg,
                        Percent = pct
                    });
                });

                reportProgress(new InstallerProgress
                {
                    AppId = pkg.AppId,
                    Step = "Extract",
                    Message = "Extracting package…",
                    Percent = 0
                });

                var stagingDir = _extractor.ExtractToStaging(localZip, options.StagingDirectory, pkg.StagingFolderName);

                reportProgress(new InstallerProgress
                {
                    AppId = pkg.AppId,
                    Step = "Extract",
                    Message = "Extraction completed ✔",
                    Percent = 100
                });

                reportProgress(new InstallerProgress
                {
                    AppId = pkg.AppId,
                    Step = "Configure",
                    Message = "Applying configuration profile…",
                    Percent = 0
                });

                _profileApplier.Apply(stagingDir, pkg, profile);

                reportProgress(new InstallerProgress
                {
                    AppId = pkg.AppId,
                    Step = "Configure",
                    Message = "Configuration applied ✔",
                    Percent = 100
                });

                reportProgress(new InstallerProgress
                {
                    AppId = pkg.AppId,
                    Step = "Deploy",
                    Message = "Cleaning target…",
                    Percent = 0
                });

                // The target is built only after staging and configuration succeed. It is
                // subscribed before cleaning, so deploy progress reaches the handler while clean
                // events are dropped there.
                target = targetFactory(pkg.AppId);
                target.ProgressChanged += OnTargetProgressChanged;

                await target.CleanAsync();

                reportProgress(new InstallerProgress
                {
                    AppId = pkg.AppId,
                    Step = "Deploy",
                    Message = "Deploying…",
                    Percent = 50
                });

                await target.DeployAsync(stagingDir);

                reportProgress(new InstallerProgress
                {
                    AppId = pkg.AppId,
                    Step = "Deploy",
                    Message = "Deployment completed ✔",
                    Percent = 100
                });
            }
            catch (Exception ex)
            {
                // The error list gets only the message, while the progress report below carries
                // the full exception text.
                result.Success = false;
                result.Errors.Add($"[{pkg.AppId}] {ex.Message}");

                reportProgress(new InstallerProgress
                {
                    AppId = pkg.AppId,
                    Step = "Error",
                    Message = ex.ToString(),
                    Percent = 0
                });
            }
            finally
            {
                // target still holds the previous package's target when a later package fails
                // before the factory runs, so in that case the earlier target is unsubscribed
                // again.
                if (target != null)
                {
                    target.ProgressChanged -= OnTargetProgressChanged;
                }
            }
        }

        return result;
    }

    private Action<InstallerProgress>? _reportProgress;

    private PackageDescriptor _currentPackage = null!;

    /// <summary>
    /// Forwards deployment progress for the current package with an empty Step, dropping events
    /// whose operation starts with "Clean". For example, an event with 30 of 120 items processed
    /// becomes Percent 25.
    /// </summary>
    private void OnTargetProgressChanged(object? sender, DeploymentProgressEventArgs e)
    {
        if (e.Operation.StartsWith("Clean"))
        {
            return;
        }

        _reportProgress?.Invoke(new InstallerProgress
        {
            AppId = _currentPackage.AppId,
            Step = "",
            Percent = (e.Processed / (double)e.Total) * 100,
            Message = string.IsNullOrWhiteSpace(e.CurrentItem)
            ? e.Operation
            : $"Uploading {e.CurrentItem}"
        });
    }

}

public sealed class InstallerOptions
{
    public string CacheDirectory { get; set; } = string.Empty;
    public string StagingDirectory { get; set; } = string.Empty;
    public List<string> SelectedAppIds { get; set; } = new();
}

public sealed class InstallerResult
{
    public bool Success { get; set; }
    public List<string> Errors { get; set; } = new();
}

public sealed class InstallerProgress
{
    public string AppId { get; set; } = string.Empty;
    public string Step { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public double Percent { get; set; }
}
