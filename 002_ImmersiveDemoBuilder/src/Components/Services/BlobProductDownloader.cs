/*
 * Lists zip products in a blob storage container and keeps local copies current, using an optional
 * products.json manifest for versions and hashes. Initialize must run first, because every URL is
 * built from the stored options. GetRemoteProductsAsync joins the container listing to the
 * manifest entries by file name, ignoring case. Each zip gets its URL, listing MD5 and
 * last-modified text, plus a version and SHA-256 when the manifest has an entry for it.
 * DownloadIfNeededAsync then decides per product whether to fetch it. Download streams the zip
 * into a temporary file, checks its hash and moves it into place, reporting progress through the
 * caller's callback.
 */
using ImmersiveDemoBuilder.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ImmersiveDemoBuilder.Components.Services;

public static class BlobProductDownloader
{
    private static string AzureBlobBaseUrl =>
        _options.AzureBlobBaseUrl;

    /// <summary>
    /// One client serves the listing, manifest and zip requests for the life of the process.
    /// </summary>
    private static readonly HttpClient http =
        new HttpClient();

    /// <summary>
    /// Stays null until Initialize runs, so reading any URL property before then throws
    /// NullReferenceException.
    /// </summary>
    private static BlobStorageOptions _options = null!;

    public static void Initialize(
        BlobStorageOptions options)
    {
        _options = options
            ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// For ProductsPath "demos/products" this lists container "demos" with prefix "products/", so
    /// only blobs under that folder come back.
    /// </summary>
    private static string BlobListUrl =>
        $"{AzureBlobBaseUrl}/{GetContainer()}" +
        $"?restype=container&comp=list" +
        $"&prefix={GetPrefix()}/";

    private static string ProductsJsonUrl =>
        $"{AzureBlobBaseUrl}/{_options.ProductsPath}/products.json";

    /// <summary>
    /// Only the bare file name is appended, so each zip is fetched from directly under
    /// ProductsPath.
    /// </summary>
    private static string BuildZipUrl(string fileName)
            => $"{AzureBlobBaseUrl}/{_options.ProductsPath}/{fileName}";

    public static async Task<List<RemoteProductInfo>> GetRemoteProductsAsync()
    {
        var result = new List<RemoteProductInfo>();

        Dictionary<string, JsonProductInfo> jsonProducts = new();

        // Any failure here leaves jsonProducts empty, and products then have no version or hash.
        // This covers a missing manifest, a parse error, a null File, or duplicate names that make
        // ToDictionary throw.
        try
        {
            var json =
                await http.GetStringAsync(
                    ProductsJsonUrl);

            var root =
                JsonSerializer.Deserialize<ProductsJsonRoot>(
                    json);

            if (root?.Products != null)
            {
                // Keys are lowercased so the lookup below matches whatever the casing of the name.
                jsonProducts = root.Products
                    .ToDictionary(
                        x => x.File.ToLower(),
                        x => x);
            }
        }
        catch
        {
            // products.json absent → pas de version ni de SHA256
        }

        // Unlike the manifest, a failed listing request or malformed XML propagates to the caller.
        var xml =
            await http.GetStringAsync(
                BlobListUrl);

        var doc =
            XDocument.Parse(xml);

        foreach (var blob in
            doc.Descendants("Blob"))
        {
            var name =
                blob.Element("Name")?.Value
                ?? string.Empty;

            // The manifest sits under the same prefix, so this filter also drops products.json
            // from the results.
            if (!name.EndsWith(
                    ".zip",
                    StringComparison.OrdinalIgnoreCase))
                continue;

            var props =
                blob.Element("Properties");

            var md5 =
                props?.Element("Content-MD5")?.Value
                ?? string.Empty;

            var lastModified =
                props?.Element("Last-Modified")?.Value
                ?? string.Empty;

            // Strips the prefix, so "products/demo.zip" becomes "demo.zip".
            var fileName =
                Path.GetFileName(name);

            var item =
                new RemoteProductInfo
                {
                    FileName = fileName,
                    Url = BuildZipUrl(fileName),
                    AzureMD5 = md5,
                    AzureLastModified = lastModified
                };

            if (jsonProducts.TryGetValue(
                fileName.ToLower(),
                out var jsonMeta))
            {
                item.Version = jsonMeta.Version;
                item.Sha256 = jsonMeta.Sha256;
            }

            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Checks run in order: missing file, then hash mismatch, then age. Each one that triggers
    /// downloads and returns, and a file that passes all three is left as it is.
    /// </summary>
    public static async Task DownloadIfNeededAsync(
        RemoteProductInfo remote,
        string localPath,
        Action<string, double> progress)
    {
        var tempPath = localPath + ".download";

        // Nettoie le fichier partiel d'un téléchargement interrompu
        if (File.Exists(tempPath))
        {
            try
            {
                // A failed delete is ignored, because Download's File.Create truncates the file
                // anyway.
                File.Delete(tempPath);
            }
            catch
            {
                // Le fichier pourrait être encore utilisé (rare au démarrage)
            }
        }

        // Cas 0 : Fichier inexistant
        if (!File.Exists(localPath))
        {
            await Download(remote, localPath, progress);
            return;
        }

        // Cas 1 : SHA256 Local vs Remote (prioritaire si products.json existe)
        if (!string.IsNullOrWhiteSpace(
            remote.Sha256))
        {
            // Hashing reads the whole local file on every check.
            var localHash =
                ComputeSha256(localPath);

            // A matching hash does not return early, so the date check below can still start a
            // download.
            if (!remote.Sha256.Equals(
                localHash,
                StringComparison.OrdinalIgnoreCase))
            {
                await Download(remote, localPath, progress);
                return;
            }
        }

        // Cas 2 : Date LastModified Local vs Date Blob Azure
        var fileInfo = new FileInfo(localPath);

        // A downloaded file's write time is the moment of download, later than the blob's, so the
        // next run skips it. An empty or unparsable date skips this check.
        if (DateTime.TryParse(remote.AzureLastModified, out var remoteDate))
        {
            // On compare la date de modification locale (en UTC) avec la date d'Azure
            // Si la date locale est plus ancienne que la date Azure => Mise à jour disponible
            if (fileInfo.LastWriteTimeUtc < remoteDate.ToUniversalTime())
            {
                await Download(remote, localPath, progress);
                return;
            }
        }
    }

    // ---------------------------------------------------------------------
    // DOWNLOAD + PROGRESS reporting (controls can show % and speed)
    // ---------------------------------------------------------------------
    private static async Task Download(
        RemoteProductInfo remote,
        string localPath,
        Action<string, double> progress)
    {
        var tempPath = localPath + ".download";

        // Streams the body instead of buffering it, so large zips are not held in memory.
        using var response =
            await http.GetAsync(
                remote.Url,
                HttpCompletionOption.ResponseHeadersRead);

        // A non-success status throws before the temporary file is created, so no partial file is
        // left behind.
        response.EnsureSuccessStatusCode();

        // -1 when the server sends no length. Then only the initial 0 and the final 100 are
        // reported.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        var canReportProgress = totalBytes > 0;

        progress($"Téléchargement {remote.FileName}…", 0);

        await using var stream =
            await response.Content.ReadAsStreamAsync();

        await using var fs =
            File.Create(tempPath);

        var buffer = new byte[81920];
        int read;
        long totalRead = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        while ((read = await stream.ReadAsync(buffer.AsMemory())) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, read));
            totalRead += read;

            if (canReportProgress)
            {
                // With 200 MB total, 50 MB read in 10 s gives 25%, 5.0 MB/s and an ETA of 150/5 =
                // 30 s, shown as "00:30".
                var pct = totalRead / (double)totalBytes * 100.0;
                var elapsedSec = sw.Elapsed.TotalSeconds;
                var speedMBps = elapsedSec > 0 ? (totalRead / 1024.0 / 1024.0) / elapsedSec : 0;
                var remainingBytes = totalBytes - totalRead;
                var etaSec = speedMBps > 0 ? (remainingBytes / 1024.0 / 1024.0) / speedMBps : double.NaN;
                var etaText = double.IsNaN(etaSec) ? string.Empty : $" - ETA {TimeSpan.FromSeconds(etaSec):mm\\:ss}";

                progress($"Téléchargement {remote.FileName}… ({pct:0}%) • {speedMBps:0.0} MB/s{etaText}", pct);
            }
        }

        sw.Stop();
        // Releases File.Create's exclusive handle, which would otherwise block the hash read and
        // the move.
        fs.Close();

        if (!string.IsNullOrWhiteSpace(
            remote.Sha256))
        {
            var downloadedHash =
                ComputeSha256(tempPath);

            if (!remote.Sha256.Equals(
                downloadedHash,
                StringComparison.OrdinalIgnoreCase))
            {
                // The existing local file is untouched, so a bad download leaves the previous copy
                // in place.
                File.Delete(tempPath);

                throw new InvalidDataException(
                    $"SHA256 différent pour {remote.FileName}.");
            }
        }

        // File.Move without the overwrite flag throws if the target exists, hence the delete
        // first.
        if (File.Exists(localPath))
            File.Delete(localPath);

        File.Move(tempPath, localPath);

        progress("Téléchargement terminé ✔", 100);
    }

    /// <summary>
    /// Returns uppercase hex, 64 characters for the 32-byte digest. Callers compare ignoring case,
    /// so a lowercase manifest hash also matches.
    /// </summary>
    public static string ComputeSha256(
        string file)
    {
        using var sha = SHA256.Create();
        using var stream =
            File.OpenRead(file);

        return Convert.ToHexString(
            sha.ComputeHash(stream));
    }

    /// <summary>
    /// Text before the first slash, so "demos/products/v1" gives "demos".
    /// </summary>
    private static string GetContainer()
        => _options.ProductsPath.Split('/')[0];

    /// <summary>
    /// Everything after the first segment, "products/v1". A ProductsPath without a slash gives an
    /// empty prefix.
    /// </summary>
    private static string GetPrefix()
        => string.Join('/', _options.ProductsPath.Split('/').Skip(1));
}
