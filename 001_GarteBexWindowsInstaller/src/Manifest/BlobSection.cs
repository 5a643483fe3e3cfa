/*
 * Defines the JSON shape of the installer manifest: a version and a blob section holding a base
 * URI and the packages. Each package has its zip name, staging folder and config artifacts, and
 * each artifact carries JSON or text rules. Property names are fixed by JsonPropertyName, and the
 * three enums are read and written as their member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace GarteBex.Windows.Installer.Manifest;

/// <summary>
/// Its string and list properties start empty, so a key missing from the JSON leaves an empty value
/// rather than null.
/// </summary>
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

public sealed class InstallerManifest
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("blob")]
    public BlobSection Blob { get; set; } = new();
}

public sealed class PackageDescriptor
{
    [JsonPropertyName("appId")]
    public string AppId { get; set; } = string.Empty;
    [JsonPropertyName("zipFileName")]
    public string ZipFileName { get; set; } = string.Empty;
    [JsonPropertyName("stagingFolderName")]
    public string StagingFolderName { get; set; } = string.Empty;
    [JsonPropertyName("configArtifacts")]
    public List<ConfigArtifactDescriptor> ConfigArtifacts { get; set; } = new();
}

/// <summary>
/// With this converter an artifact type is written as "Json" or "Text", and a name outside the enum
/// fails deserialization.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ConfigArtifactType>))]
public enum ConfigArtifactType
{
    Json,
    Text
}

[JsonConverter(typeof(JsonStringEnumConverter<JsonRuleType>))]
public enum JsonRuleType
{
    ConnectionStrings,
    IOSettings,
    LogsSettings,
    HubSettings
}

[JsonConverter(typeof(JsonStringEnumConverter<TextRuleType>))]
public enum TextRuleType
{
    ReplaceContent
}
