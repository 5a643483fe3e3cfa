namespace ImmersiveDemoBuilder.Configuration
{
    public sealed class BlobStorageOptions
    {
        public string ProductsPath { get; set; }
    }
}
