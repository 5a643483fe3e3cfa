/*
 * Lists and downloads products from a blob path in the shared emulator. Zips under the path are
 * joined with optional metadata in products.json, matched by file name. This checks URL, MD5,
 * last-modified, version and SHA-256. Downloads skip an unchanged local file, replace a changed
 * one and reject content whose SHA-256 does not match.
 */
using System.Security.Cryptography;
using ImmersiveDemoBuilder.Components.Services;
using ImmersiveDemoBuilder.Configuration;

namespace GarteBex.Tests;

[Collection("Azurite")]
public class ProductCatalogueTests
{
    private readonly AzuriteFixture _azurite;
    /// <summary>
    /// 6000 random bytes that serve as the good product content.
    /// </summary>
    private readonly byte[] _demo = RandomNumberGenerator.GetBytes(6000);

    public ProductCatalogueTests(AzuriteFixture azurite)
    {
        _azurite = azurite;
        var container = _azurite.Container("products");
        // The constructor runs again for each test and overwrites the same blobs.
        container.GetBlobClient("demo/demo.zip").Upload(new BinaryData(_demo), overwrite: true);
        container.GetBlobClient("demo/broken.zip").Upload(new BinaryData(RandomNumberGenerator.GetBytes(6000)), overwrite: true);
        // "Demo.zip" differs in case from the blob demo.zip. The assert on Version shows the match
        // ignores case. broken.zip's Sha256 is the hash of a single zero byte, so it can never
        // match its 6000-byte content.
        container.GetBlobClient("demo/products.json").Upload(new BinaryData($$"""
            { "Products": [
              { "File": "Demo.zip", "Version": "1.2.0", "Sha256": "{{Convert.ToHexString(SHA256.HashData(_demo))}}" },
              { "File": "broken.zip", "Version": "0.9", "Sha256": "{{Convert.ToHexString(SHA256.HashData(new byte[1]))}}" } ] }
            """), overwrite: true);
        container.GetBlobClient("plain/plain.zip").Upload(new BinaryData(_demo), overwrite: true);
        container.GetBlobClient("plain/readme.txt").Upload(new BinaryData("not a product"), overwrite: true);
    }

    private List<RemoteProductInfo> List(string productsPath)
    {
        // Initialize sets static state, so each call re-points the downloader at the requested
        // path.
        BlobProductDownloader.Initialize(new BlobStorageOptions { ProductsPath = productsPath, AzureBlobBaseUrl = _azurite.BaseAddress });
        return BlobProductDownloader.GetRemoteProductsAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void GetRemoteProductsAsync_lists_the_zips_under_the_path_with_products_json_metadata()
    {
        var products = List("products/demo").OrderBy(p => p.FileName).ToList();

        // readme.txt and products.json are not listed, only the zips.
        Assert.Equal(new[] { "broken.zip", "demo.zip" }, products.Select(p => p.FileName));
        var demo = products[1];
        Assert.Equal($"{_azurite.BaseAddress}/products/demo/demo.zip", demo.Url);
        // AzureMD5 is the blob's MD5 in Base64.
        Assert.Equal(Convert.ToBase64String(MD5.HashData(_demo)), demo.AzureMD5);
        Assert.True(DateTime.TryParse(demo.AzureLastModified, out _));
        Assert.Equal(("1.2.0", Convert.ToHexString(SHA256.HashData(_demo))), (demo.Version, demo.Sha256));

        var plain = Assert.Single(List("products/plain"));
        // Without products.json, Version and Sha256 stay null.
        Assert.Equal(("plain.zip", null, null), (plain.FileName, plain.Version, plain.Sha256));
    }

    [Fact]
    public async Task DownloadIfNeededAsync_downloads_only_missing_or_changed_products_and_checks_sha256()
    {
        var products = List("products/demo");
        var demo = products.Single(p => p.FileName == "demo.zip");
        var folder = Directory.CreateTempSubdirectory("gbx-products-").FullName;
        var local = Path.Combine(folder, "demo.zip");
        var percents = new List<double>();

        await BlobProductDownloader.DownloadIfNeededAsync(demo, local, (_, pct) => percents.Add(pct));
        Assert.Equal(_demo, File.ReadAllBytes(local));
        Assert.Equal(100, percents.Max());

        percents.Clear();
        await BlobProductDownloader.DownloadIfNeededAsync(demo, local, (_, pct) => percents.Add(pct));
        // An unchanged local copy makes no progress reports at all.
        Assert.Empty(percents);

        // A changed local file is downloaded again.
        File.WriteAllText(local, "tampered");
        await BlobProductDownloader.DownloadIfNeededAsync(demo, local, (_, pct) => percents.Add(pct));
        Assert.Equal(_demo, File.ReadAllBytes(local));
        // ComputeSha256 gives the same uppercase hex form that products.json stores.
        Assert.Equal(BlobProductDownloader.ComputeSha256(local), demo.Sha256);

        var broken = products.Single(p => p.FileName == "broken.zip");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BlobProductDownloader.DownloadIfNeededAsync(broken, Path.Combine(folder, "broken.zip"), (_, _) => { }));
        // The failed check leaves no broken.zip behind. Only demo.zip remains.
        Assert.Equal(new[] { local }, Directory.GetFiles(folder));
    }
}
