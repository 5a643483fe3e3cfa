/*
 * Mirrors a local staging folder into a directory on an FTP or explicit-FTPS server, after
 * emptying that directory. The public CleanAsync and DeployAsync route to CleanFastAsync and
 * DeployFastAsync. These list the remote tree once over the shared _client, then give each file or
 * directory its own short-lived connection on thread-pool threads. CleanoldAsync and
 * DeployAsyncold do the same work one item at a time over _client, repairing it through
 * ReconnectAsync. Every entry point calls EnsureConnectedAsync before using _client.
 */
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace GarteBex.Windows.Installer.Deployment;

public sealed class FtpDeploymentTarget : IDeploymentTarget, IAsyncDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _username;
    private readonly string _password;
    private readonly bool _useFtps;
    private readonly string _remoteRoot;
    /// <summary>
    /// Remembers directories already created during one DeployAsyncold run, ignoring case, so each
    /// path gets at most one CreateDirectory call. It is cleared at the start of every run.
    /// </summary>
    private readonly HashSet<string> _createdRemoteDirectories;

    /// <summary>
    /// Stays null until EnsureConnectedAsync or ReconnectAsync assigns it. A reconnect replaces the
    /// instance, so code must read the field again rather than keep an earlier reference.
    /// </summary>
    private AsyncFtpClient _client = null!;

    public FtpDeploymentTarget(
        string host,
        int port,
        string username,
        string password,
        string remoteRoot,
        bool useFtps)
    {
        _host = host;
        _port = port;
        _username = username;
        _password = password;
        _useFtps = useFtps;
        // NormalizeRemoteRoot turns "site/wwwroot/" into "/site/wwwroot" and an empty string into
        // "/"; a null root throws here.
        _remoteRoot = NormalizeRemoteRoot(remoteRoot);
        _createdRemoteDirectories = new(StringComparer.OrdinalIgnoreCase);
    }

    public event EventHandler<DeploymentProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Walks the tree twice: once to count items for Total, then again to delete them. A missing
    /// root returns without raising any event.
    /// </summary>
    public async Task CleanoldAsync()
    {
        await EnsureConnectedAsync().ConfigureAwait(false);

        if (!await SafeDirectoryExistsAsync(_remoteRoot).ConfigureAwait(false))
            return;

        int processed = 0;
        // The count includes directories and any listed type other than file or directory, but the
        // delete pass skips those other types, so Processed can finish below Total.
        int total = await CountItemsRecursiveAsync(_remoteRoot)
            .ConfigureAwait(false);

        await CleanDirectoryInternalAsync(
            _remoteRoot,
            onItemProcessed: () =>
            {
                processed++;
                ProgressChanged?.Invoke(this,
                    new DeploymentProgressEventArgs(
                        "Clean",
                        processed,
                        total));
            }
        ).ConfigureAwait(false);
    }
    /// <summary>
    /// Deletes depth-first, so a directory is removed only after its own contents. The callback
    /// fires once for each deleted file or directory.
    /// </summary>
    private async Task CleanDirectoryInternalAsync(
      string remotePath,
      Action onItemProcessed)
    {
        FtpListItem[] items;

        // A failed listing gets one reconnect and one retry; a second failure propagates and stops
        // the clean.
        try
        {
            items = await _client.GetListing(remotePath)
                .ConfigureAwait(false);
        }
        catch
        {
            // forțăm reconnect
            await ReconnectAsync().ConfigureAwait(false);

            items = await _client.GetListing(remotePath)
                .ConfigureAwait(false);
        }

        foreach (var item in items)
        {
            if (item.Type == FtpObjectType.Directory)
            {
                await CleanDirectoryInternalAsync(item.FullName, onItemProcessed)
                    .ConfigureAwait(false);

                await SafeDeleteDirectoryAsync(item.FullName)
                    .ConfigureAwait(false);

                onItemProcessed();
            }
            else if (item.Type == FtpObjectType.File)
            {
                await SafeDeleteFileAsync(item.FullName)
                    .ConfigureAwait(false);

                onItemProcessed();
            }
        }
    }


    /// <summary>
    /// This helper and the two below share one pattern: on any exception, build a fresh connection
    /// and try once more, letting a second exception propagate.
    /// </summary>
    private async Task<bool> SafeDirectoryExistsAsync(string path)
    {
        try
        {
            return await _client.DirectoryExists(path)
                .ConfigureAwait(false);
        }
        catch
        {
            await ReconnectAsync().ConfigureAwait(false);
            return await _client.DirectoryExists(path)
                .ConfigureAwait(false);
        }
    }

    private async Task SafeDeleteFileAsync(string path)
    {
        try
        {
            await _client.DeleteFile(path)
                .ConfigureAwait(false);
        }
        catch
        {
            await ReconnectAsync().ConfigureAwait(false);
            await _client.DeleteFile(path)
                .ConfigureAwait(false);
        }
    }

    private async Task SafeDeleteDirectoryAsync(string path)
    {
        try
        {
            await _client.DeleteDirectory(path)
                .ConfigureAwait(false);
        }
        catch
        {
            await ReconnectAsync().ConfigureAwait(false);
            await _client.DeleteDirectory(path)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Counts every listed item plus the contents of each subdirectory. For example, files a and b
    /// plus directory d that holds file c give 2 + 1 + 1 = 4.
    /// </summary>
    private async Task<int> CountItemsRecursiveAsync(string remotePath)
    {
        FtpListItem[] items;

        try
        {
            items = await _client.GetListing(remotePath)
                .ConfigureAwait(false);
        }
        catch
        {
            await ReconnectAsync().ConfigureAwait(false);

            items = await _client.GetListing(remotePath)
                .ConfigureAwait(false);
        }

        int count = 0;

        foreach (var item in items)
        {
            count++;

            if (item.Type == FtpObjectType.Directory)
            {
                count += await CountItemsRecursiveAsync(item.FullName)
                    .ConfigureAwait(false);
            }
        }

        return count;
    }

    /// <summary>
    /// Uploads files one at a time over _client, skipping those the server already holds unchanged,
    /// and raises ProgressChanged only for files it actually uploads.
    /// </summary>
    public async Task DeployAsyncold(string stagingDirectory)
    {
        if (!Directory.Exists(stagingDirectory))
            throw new DirectoryNotFoundException(stagingDirectory);

        _createdRemoteDirectories.Clear();

        await EnsureConnectedAsync().ConfigureAwait(false);

        // root o singură dată
        await _client.CreateDirectory(_remoteRoot, true)
            .ConfigureAwait(false);

        // local files cu momentul ultimei modificări
        var localFiles = Directory.EnumerateFiles(
            stagingDirectory,
            "*",
            SearchOption.AllDirectories)
            .Select(p => new FileInfo(p))
            .ToList();

        // remote listing UN singur request
        var remoteItems = await _client.GetListing(
            _remoteRoot,
            FtpListOption.Recursive)
            .ConfigureAwait(false);

        // Keys here are the raw FullName values compared case-sensitively, unlike DeployFastAsync,
        // which normalizes them and ignores case.
        var remoteFiles = remoteItems
            .Where(i => i.Type == FtpObjectType.File)
            .ToDictionary(i => i.FullName, i => i);

        int processed = 0;

        foreach (var local in localFiles)
        {
            var relative = Path.GetRelativePath(stagingDirectory, local.FullName);
            var remotePath = NormalizeRemotePath(CombineRemotePath(_remoteRoot, relative));

            // 🔥 incremental check
            if (remoteFiles.TryGetValue(remotePath, out var remote)
                && remote.Size == local.Length
                && remote.Modified >= local.LastWriteTimeUtc)
            {
                processed++;
                continue;
            }

            // On Windows, Path.GetDirectoryName returns backslash separators, hence the
            // replacement back to "/".
            var remoteDir = Path.GetDirectoryName(remotePath)!
                .Replace('\\', '/');

            // If UploadWithRetryAsync still fails after its three attempts, this wrapper
            // reconnects and runs both steps again, giving up to six upload attempts in total.
            await ExecuteWithReconnectAsync(async () =>
            {
                await EnsureRemoteDirectoryAsync(remoteDir)
                    .ConfigureAwait(false);

                await UploadWithRetryAsync(local.FullName, remotePath)
                    .ConfigureAwait(false);
            });

            processed++;

            ProgressChanged?.Invoke(
                this,
                new DeploymentProgressEventArgs(
                    "Deploy",
                    processed,
                    localFiles.Count,
                    relative));
        }
    }

    /// <summary>
    /// Blank paths need no call. Normalizing before the cache lookup makes "/a/" and "/a" share one
    /// entry, and a path is cached only after creation succeeds.
    /// </summary>
    private async Task EnsureRemoteDirectoryAsync(string remoteDir)
    {
        if (string.IsNullOrWhiteSpace(remoteDir))
            return;

        remoteDir = NormalizeRemotePath(remoteDir);

        if (_createdRemoteDirectories.Contains(remoteDir))
            return;

        await ExecuteWithReconnectAsync(async () =>
        {
            await _client.CreateDirectory(
                remoteDir,
                true).ConfigureAwait(false);
        }).ConfigureAwait(false);

        _createdRemoteDirectories.Add(remoteDir);
    }
    /// <summary>
    /// Examples: "site\bin\" becomes "/site/bin", "//a//b/" becomes "/a/b", and blank or null
    /// becomes "/". The root "/" keeps its single slash because only longer paths are trimmed.
    /// </summary>
    private static string NormalizeRemotePath(string remotePath)
    {
        if (string.IsNullOrWhiteSpace(remotePath))
            return "/";

        var normalized = remotePath.Replace('\\', '/').Trim();

        if (!normalized.StartsWith("/")) normalized = "/" + normalized;

        // elimină duplicatele
        while (normalized.Contains("//")) normalized = normalized.Replace("//", "/");

        // elimină trailing slash (except root)
        if (normalized.Length > 1)
            normalized = normalized.TrimEnd('/');

        return normalized;
    }
    /// <summary>
    /// Makes up to three attempts. A non-success status is turned into an exception so it follows
    /// the same retry path. After failures 1 and 2 the same client is disconnected and reconnected;
    /// the filter lets the third failure propagate. Remote directories are created beforehand,
    /// which is why createRemoteDir is false.
    /// </summary>
    private async Task UploadWithRetryAsync(string localPath, string remotePath)
    {
        const int maxTotalAttempts = 3;

        for (int attempt = 1; attempt <= maxTotalAttempts; attempt++)
        {
            try
            {
                var status = await _client.UploadFile(
                    localPath,
                    remotePath,
                    FtpRemoteExists.Overwrite,
                    createRemoteDir: false,
                    verifyOptions: FtpVerify.None,
                    progress: null)
                    .ConfigureAwait(false);

                if (!status.IsSuccess())
                    throw new IOException(
                        $"FTP upload failed (attempt {attempt}/{maxTotalAttempts}): {status}");

                return;
            }
            catch when (attempt < maxTotalAttempts)
            {
                try
                {
                    await _client.Disconnect().ConfigureAwait(false);
                }
                catch { }

                await _client.Connect().ConfigureAwait(false);

                continue;
            }
        }
    }

    /// <summary>
    /// Runs the action, and on any exception replaces the connection and runs it once more from the
    /// start, so the action must be safe to repeat.
    /// </summary>
    private async Task ExecuteWithReconnectAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch
        {
            await ReconnectAsync().ConfigureAwait(false);
            await action().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reuses the current client while it reports a connection; otherwise it disposes of it, creates
    /// and connects a new one, and a connect failure propagates.
    /// </summary>
    private async Task EnsureConnectedAsync()
    {
        if (_client != null && _client.IsConnected)
            return;

        _client?.Dispose();
        _client = CreateClient();
        await _client.Connect().ConfigureAwait(false);
    }

    /// <summary>
    /// Errors while closing the old client are ignored so that a dead connection cannot block
    /// recovery. Errors connecting the new client propagate.
    /// </summary>
    private async Task ReconnectAsync()
    {
        try
        {
            if (_client != null)
            {
                await _client.Disconnect().ConfigureAwait(false);
                _client.Dispose();
            }
        }
        catch { }

        _client = CreateClient();
        await _client.Connect().ConfigureAwait(false);
    }
    /// <summary>
    /// Builds both _client and every worker connection, so any setting changed here applies to both
    /// paths.
    /// </summary>
    private AsyncFtpClient CreateClient()
    {
        var client = new AsyncFtpClient(
            _host,
            _username,
            _password,
            _port);

        // Explicit mode starts in plain text on the given port and upgrades the control connection
        // to TLS.
        client.Config.EncryptionMode =
            _useFtps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;

        // Passive mode has the client open each data connection to an address and port the server
        // announces.
        client.Config.DataConnectionType = FtpDataConnectionType.PASV;

        client.ValidateCertificate += OnValidateCertificate;

        return client;
    }
    /// <summary>
    /// A certificate is accepted only when validation reported no policy errors; any chain, name or
    /// missing-certificate error makes the TLS handshake fail.
    /// </summary>
    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        e.Accept = e.PolicyErrors == SslPolicyErrors.None;
    }

    private static string NormalizeRemoteRoot(string path) => "/" + path.Trim('/');

    /// <summary>
    /// Example: root "/" with "bin\a.dll" gives "//bin/a.dll". Callers pass the result through
    /// NormalizeRemotePath, which collapses it to "/bin/a.dll".
    /// </summary>
    private static string CombineRemotePath(string root, string relative) =>
        root + "/" + relative.Replace('\\', '/');

    /// <summary>
    /// Handles only _client, because worker connections are closed in their own finally blocks.
    /// Unlike ReconnectAsync, a disconnect error propagates to the caller here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_client != null)
        {
            await _client.Disconnect().ConfigureAwait(false);
            _client.Dispose();
        }
    }

    /// <summary>
    /// Always uses eight parallel connections.
    /// </summary>
    public async Task DeployAsync(string stagingDirectory)
    {
        await DeployFastAsync(stagingDirectory, 8);
    }
        /// <summary>
        /// Lists the remote tree once over _client, then uploads the new or changed files in
        /// parallel, each on its own connection. maxConnections becomes MaxDegreeOfParallelism: -1
        /// means no limit, and 0 or values below -1 make ParallelOptions throw.
        /// </summary>
        public async Task DeployFastAsync(string stagingDirectory, int maxConnections = 4)
    {
        if (!Directory.Exists(stagingDirectory))
            throw new DirectoryNotFoundException(stagingDirectory);

        await EnsureConnectedAsync().ConfigureAwait(false);

        // ensure root exists
        await _client.CreateDirectory(_remoteRoot, true)
            .ConfigureAwait(false);

        var localFiles = Directory.EnumerateFiles(
            stagingDirectory,
            "*",
            SearchOption.AllDirectories)
            .Select(p => new FileInfo(p))
            .ToList();

        var remoteItems = await _client.GetListing(
            _remoteRoot,
            FtpListOption.Recursive)
            .ConfigureAwait(false);

        // Keys are normalized and compared ignoring case so they match the remotePath that each
        // worker builds the same way. Names that differ only in case share a key and are left out,
        // so such a file is always uploaded.
        var remoteFiles = remoteItems
            .Where(i => i.Type == FtpObjectType.File)
            .GroupBy(i => NormalizeRemotePath(i.FullName), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1)
            .ToDictionary(
                g => g.Key,
                g => g.Single(),
                StringComparer.OrdinalIgnoreCase);

        int processed = 0;
        int total = localFiles.Count;
        var errors = new ConcurrentQueue<Exception>();

        var opts = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxConnections
        };

        // Task.Run keeps the blocking Parallel.ForEach off the caller's thread. ProgressChanged
        // therefore fires on thread-pool threads, possibly at the same time, and UI handlers must
        // marshal to the dispatcher.
        await Task.Run(() =>
        {
            Parallel.ForEach(localFiles, opts, local =>
            {
                // Each file gets a new login, so 200 files mean 200 connections, with at most
                // maxConnections open at once.
                var client = CreateClient();
                // Created anew for each file, so it spans only that one file's directory step.
                var createdRemoteDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    // The loop body is a synchronous delegate, so the asynchronous client calls
                    // are waited on in place.
                    client.Connect().GetAwaiter().GetResult();

                    var relative = Path.GetRelativePath(stagingDirectory, local.FullName);
                    // Example: root "/site" and "bin\a.dll" give "/site/bin/a.dll", matching how
                    // the remoteFiles keys were normalized.
                    var remotePath = NormalizeRemotePath(
                        CombineRemotePath(_remoteRoot, relative)
                    );

                    // incremental check
                    if (remoteFiles.TryGetValue(remotePath, out var remote)
                        && remote.Size == local.Length
                        && remote.Modified >= local.LastWriteTimeUtc)
                    {
                        // Skipped files advance the counter without an event, so the Processed
                        // values reported can jump by more than one.
                        Interlocked.Increment(ref processed);
                        return;
                    }

                    // "/site/bin/a.dll" yields "/site/bin". A file directly under root "/" yields
                    // "/", and a null from GetDirectoryName also normalizes to "/".
                    var remoteDir = NormalizeRemotePath(
                        Path.GetDirectoryName(remotePath)?
                            .Replace('\\', '/')
                    );

                    EnsureRemoteDirectoryWorker(client, remoteDir, createdRemoteDirs);
                    UploadWithRetryWorker(client, local.FullName, remotePath);

                    // Interlocked.Increment returns the updated value, so each event carries a
                    // distinct count even when workers finish together.
                    var value = Interlocked.Increment(ref processed);

                    ProgressChanged?.Invoke(
                        this,
                        new DeploymentProgressEventArgs(
                            "DeployFast",
                            value,
                            total,
                            relative));
                }
                catch (Exception ex)
                {
                    // A failed file does not stop the others; the failures are thrown together
                    // once every file has been tried.
                    errors.Enqueue(ex);
                }
                finally
                {
                    try
                    {
                        client.Disconnect().GetAwaiter().GetResult();
                        client.Dispose();
                    }
                    catch { }
                }
            });
        }).ConfigureAwait(false);

        if (!errors.IsEmpty)
            throw new AggregateException(errors);
    }

    /// <summary>
    /// Creates the directory along with any missing parents over the worker's own connection, and
    /// skips paths already in the cache.
    /// </summary>
    private static void EnsureRemoteDirectoryWorker(
        AsyncFtpClient client,
        string remoteDir,
        HashSet<string> cache)
        {
            if (string.IsNullOrWhiteSpace(remoteDir))
                return;

            if (cache.Contains(remoteDir))
                return;

            client.CreateDirectory(remoteDir, true).GetAwaiter().GetResult();

            cache.Add(remoteDir);
        }


    
    /// <summary>
    /// A non-success status is turned into an exception so it is retried the same way. The third
    /// failure escapes to the worker's catch, so that file raises no progress event.
    /// </summary>
    private static void UploadWithRetryWorker(
        AsyncFtpClient client,
        string localPath,
        string remotePath)
        {
            const int maxTotalAttempts = 3;

            for (int attempt = 1; attempt <= maxTotalAttempts; attempt++)
            {
                try
                {
                    var status = client.UploadFile(
                        localPath,
                        remotePath,
                        FtpRemoteExists.Overwrite,
                        createRemoteDir: false,
                        verifyOptions: FtpVerify.None,
                        progress: null).GetAwaiter().GetResult();

                    if (!status.IsSuccess())
                        throw new IOException(
                            $"FTP upload failed (attempt {attempt}/{maxTotalAttempts}): {status}");

                    return;
                }
                catch when (attempt < maxTotalAttempts)
                {
                    try { client.Disconnect().GetAwaiter().GetResult(); } catch { }
                    client.Connect().GetAwaiter().GetResult();
                    continue;
                }
            }
        }
    /// <summary>
    /// Always uses eight parallel connections.
    /// </summary>
    public async Task CleanAsync()
        {
            await CleanFastAsync(8);
        }

    /// <summary>
    /// Lists the remote tree once, then deletes in two parallel phases: all files first, then
    /// directories, one depth at a time, each item on its own connection. Total covers both
    /// phases, so the Processed count carries on from files into directories.
    /// </summary>
    public async Task CleanFastAsync(int maxConnections = 4)
    {
        await EnsureConnectedAsync().ConfigureAwait(false);

        if (!await SafeDirectoryExistsAsync(_remoteRoot).ConfigureAwait(false))
            return;

        var items = await _client.GetListing(
            _remoteRoot,
            FtpListOption.Recursive)
            .ConfigureAwait(false);

        var files = items
            .Where(i => i.Type == FtpObjectType.File)
            .Select(i => NormalizeRemotePath(i.FullName))
            .ToList();

        // Sorting by slash count puts deeper paths earlier in the sequence; for example, "/r/a/b"
        // comes before "/r/a".
        var directories = items
            .Where(i => i.Type == FtpObjectType.Directory)
            .Select(i => NormalizeRemotePath(i.FullName))
            .OrderByDescending(p => p.Count(c => c == '/'))
            .ToList();

        // Deletions that fail are collected by the worker catch blocks and thrown together once
        // both phases are over, so Processed can end below Total.
        int total = files.Count + directories.Count;
        int processed = 0;
        var errors = new ConcurrentQueue<Exception>();

        var opts = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxConnections
        };

        // DELETE FILES
        await Task.Run(() =>
        {
            Parallel.ForEach(files, opts, file =>
            {
                var client = CreateClient();

                try
                {
                    client.Connect().GetAwaiter().GetResult();

                    DeleteFileWithRetryWorker(client, file);

                    var value = Interlocked.Increment(ref processed);

                    ProgressChanged?.Invoke(
                        this,
                        new DeploymentProgressEventArgs(
                            "CleanFast",
                            value,
                            total,
                            file));
                }
                catch (Exception ex)
                {
                    errors.Enqueue(ex);
                }
                finally
                {
                    try
                    {
                        client.Disconnect().GetAwaiter().GetResult();
                        client.Dispose();
                    }
                    catch { }
                }
            });
        }).ConfigureAwait(false);

        // DELETE DIRECTORIES
        // One depth at a time, deepest first, so a directory is deleted only after its
        // subdirectories.
        foreach (var level in directories.GroupBy(p => p.Count(c => c == '/')))
        {
            await Task.Run(() =>
            {
                Parallel.ForEach(level, opts, dir =>
                {
                    var client = CreateClient();

                    try
                    {
                        client.Connect().GetAwaiter().GetResult();

                        DeleteDirectoryWithRetryWorker(client, dir);

                        var value = Interlocked.Increment(ref processed);

                        ProgressChanged?.Invoke(
                            this,
                            new DeploymentProgressEventArgs(
                                "CleanFast",
                                value,
                                total,
                                dir));
                    }
                    catch (Exception ex)
                    {
                        errors.Enqueue(ex);
                    }
                    finally
                    {
                        try
                        {
                            client.Disconnect().GetAwaiter().GetResult();
                            client.Dispose();
                        }
                        catch { }
                    }
                });
            }).ConfigureAwait(false);
        }

        if (!errors.IsEmpty)
            throw new AggregateException(errors);
    }

    /// <summary>
    /// Makes up to three attempts and reconnects between them; the third failure propagates to the
    /// caller's catch.
    /// </summary>
    private static void DeleteFileWithRetryWorker(
        AsyncFtpClient client,
        string path)
        {
            const int maxTotalAttempts = 3;

            for (int attempt = 1; attempt <= maxTotalAttempts; attempt++)
            {
                try
                {
                    client.DeleteFile(path).GetAwaiter().GetResult();
                    return;
                }
                catch when (attempt < maxTotalAttempts)
                {
                    try { client.Disconnect().GetAwaiter().GetResult(); } catch { }
                    client.Connect().GetAwaiter().GetResult();
                    continue;
                }
            }
        }

    /// <summary>
    /// Uses the same three-attempt pattern as file deletion, applied to a directory path.
    /// </summary>
    private static void DeleteDirectoryWithRetryWorker(
        AsyncFtpClient client,
        string path)
        {
            const int maxTotalAttempts = 3;

            for (int attempt = 1; attempt <= maxTotalAttempts; attempt++)
            {
                try
                {
                    client.DeleteDirectory(path).GetAwaiter().GetResult();
                    return;
                }
                catch when (attempt < maxTotalAttempts)
                {
                    try { client.Disconnect().GetAwaiter().GetResult(); } catch { }
                    client.Connect().GetAwaiter().GetResult();
                    continue;
                }
            }
        }
    }
