/*
 * One remote zip: download URL, listing MD5 and date, plus manifest version and hash.
 */
namespace ImmersiveDemoBuilder.Components.Services;

public class RemoteProductInfo
{
    public string FileName { get; set; }
    public string Url { get; set; }

    public string AzureMD5 { get; set; }
    public string AzureLastModified { get; set; }

    public string Version { get; set; }
    public string Sha256 { get; set; }
}
