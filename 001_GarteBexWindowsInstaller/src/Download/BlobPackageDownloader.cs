/*
 * Decides whether a remote package must be fetched over HTTP and, when it must, streams it into a
 * temporary file beside the target. It checks that file's length and hash and only then moves it
 * into place. DownloadIfNeededAsync chooses the case, DownloadAsync does the transfer, and
 * ComputeSha256 serves both. All calls share one static HttpClient. Progress goes to the caller's
 * callback as a message and a value of 0 or 100.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace GarteBex.Windows.Installer.Download;

public static class BlobPackageDownloader
{
    /// <summary>
    /// Shared by every download so that connections are reused instead of opening a new client per
    /// call.
    /// </summary>
    private static readonly HttpClient http = new();

    public static async Task DownloadIfNeededAsync(
        RemotePackage remote,
        string localFilePath,
        Action<string, double> progress)
    {
        // Uses the same ".download" name that DownloadAsync writes to, so a partial file left by
        // an earlier failed run is cleared first. A failed delete is ignored, and FileMode.Create
        // later truncates the file anyway.
        var tempPath = localFilePath + ".download";

        // remove stale temp
        if (File.Exists(tempPath))
            try { File.Delete(tempPath); } catch { }

        // nu există → download
        if (!File.Exists(localFilePath))
        {
            await DownloadAsync(remote, localFilePath, progress);
            return;
        }

        // sha256 compare
        if (!string.IsNullOrWhiteSpace(remote.Sha256))
        {
            var localHash = ComputeSha256(localFilePath);
            if (!remote.Sha256.Equals(localHash, StringComparison.OrdinalIgnoreCase))
            {
                await DownloadAsync(remote, localFilePath, progress);
                return;
            }
        }

        // last modified check
        if (remote.LastModifiedUtc.HasValue)
        {
            var fi = new FileInfo(localFilePath);
            // A freshly downloaded file is written after the remote timestamp, so on the next run
            // it passes this check unless the remote value moves forward.
            if (fi.LastWriteTimeUtc < remote.LastModifiedUtc.Value.UtcDateTime)
            {
                await DownloadAsync(remote, localFilePath, progress);
                return;
            }
        }

        // Also reached when the remote package supplies neither a hash nor a timestamp, so an
        // existing file is then never refreshed.
        progress($"Package {remote.FileName} is already up to date.", 100);
    }

    private static async Task DownloadAsync(
        RemotePackage remote,
        string localFilePath,
        Action<string, double> progress)
    {
        var tempPath = localFilePath + ".download";

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk in chunks instead of being buffered in memory.
        using var response = await http.GetAsync(
            remote.Url,
            HttpCompletionOption.ResponseHeadersRead);

        response.EnsureSuccessStatusCode();

        var contentType = response.Content.Headers.ContentType?.ToString();
        var totalBytes = response.Content.Headers.ContentLength;

        progress(
            $"HTTP {response.StatusCode} • {contentType} • {totalBytes ?? 0} bytes", 0);

        // Validate minimum expected content length
        if (!totalBytes.HasValue || totalBytes < 5000)
            throw new InvalidOperationException(
                $"Downloaded content is too small ({totalBytes ?? 0} bytes). " +
                $"This is not a valid ZIP package.");

        long totalRead = 0;
        var buffer = new byte[81920];

        using (var stream = await response.Content.ReadAsStreamAsync())
        using (var fs = new FileStream(
            tempPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None))
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fs.WriteAsync(buffer, 0, read);
                totalRead += read;
            }

            await fs.FlushAsync();
        }

        // Enforce Content-Length validation
        if (totalRead != totalBytes)
            throw new IOException(
                $"Incomplete download. Read {totalRead} bytes, expected {totalBytes} bytes.");

        // Verify downloaded content against the expected SHA-256
        if (!string.IsNullOrWhiteSpace(remote.Sha256))
        {
            // The hash is checked on the temp file, so a corrupt transfer throws before the
            // existing local copy is touched.
            var downloadedHash = ComputeSha256(tempPath);
            if (!remote.Sha256.Equals(downloadedHash, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tempPath); } catch { }
                throw new IOException(
                    $"SHA-256 mismatch for {remote.FileName}. Expected {remote.Sha256}, got {downloadedHash}.");
            }
        }

        // The old copy is deleted first because File.Move without an overwrite flag throws when
        // the destination exists.
        if (File.Exists(localFilePath))
            File.Delete(localFilePath);

        File.Move(tempPath, localFilePath);

        progress("Download completed ✔", 100);
    }


    public static string ComputeSha256(string filePath)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        var hash = sha.ComputeHash(fs);
        // BitConverter gives dash-separated uppercase pairs; removing the dashes leaves 64 hex
        // characters. Callers compare ignoring case, so a lowercase remote hash still matches.
        return BitConverter.ToString(hash).Replace("-", "");
    }
}
