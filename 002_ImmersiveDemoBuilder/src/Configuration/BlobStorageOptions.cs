/*
 * Holds two settable strings: a products path, null until set, and a base URL.
 */
namespace ImmersiveDemoBuilder.Configuration
{
    public sealed class BlobStorageOptions
    {
        public string ProductsPath { get; set; }

        public string AzureBlobBaseUrl { get; set; } = "https://productstore.example";
    }
}
