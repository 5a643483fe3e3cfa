using System.Text.Json.Serialization;

namespace GarteBex.Windows.Installer.Manifest;

public sealed class BlobSection
{
    [JsonPropertyName("baseUri")]
    public string BaseUri { get; set; } = string.Empty;

    [JsonPropertyName("packages")]
    public List<PackageDescriptor> Packages { get; set; } = new();
}

public sealed class ConfigArtifactDescriptor
{
    [JsonPropertyName("artifactType")]
    public ConfigArtifactType ArtifactType { get; set; }
    [JsonPropertyName("relativePathInPackage")]
    public string RelativePathInPackage { get; set; } = string.Empty;
    [JsonPropertyName("jsonRules")]
    public List<JsonRuleDescriptor> JsonRules { get; set; } = new();
    [JsonPropertyName("textRules")]
    public List<TextRuleDescriptor> TextRules { get; set; } = new();
}

public sealed class JsonRuleDescriptor
{
    [JsonPropertyName("ruleType")]
    public JsonRuleType RuleType { get; set; }
}

public sealed class TextRuleDescriptor
{
    [JsonPropertyName("ruleType")]
    public TextRuleType RuleType { get; set; }
}
