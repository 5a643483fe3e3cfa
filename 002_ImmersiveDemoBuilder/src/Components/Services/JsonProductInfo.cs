/*
 * Holds one products.json entry: file name, version and SHA-256 hash.
 */
namespace ImmersiveDemoBuilder.Components.Services;

public class JsonProductInfo
{
    public string File { get; set; }
    public string Version { get; set; }
    public string Sha256 { get; set; }
}
