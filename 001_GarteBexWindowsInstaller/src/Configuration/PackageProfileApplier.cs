/*
 * Writes one application's profile settings into the config files of an extracted package in the
 * staging directory. Apply looks up the package's AppId in the profile and then handles each
 * config artifact in manifest order. A JSON artifact gets each of its rules merged in as a
 * top-level section named after the rule type. A text artifact can have its whole content
 * replaced. The JSON file is parsed once, changed in memory and written back once, indented.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarteBex.Windows.Installer.Extraction;
using GarteBex.Windows.Installer.Manifest;
using GarteBex.Windows.Installer.Profile;

namespace GarteBex.Windows.Installer.Configuration;

public sealed class PackageProfileApplier
{
    /// <summary>
    /// Maps an artifact's package-relative path to a file path under the staging directory.
    /// </summary>
    private readonly ConfigArtifactResolver _resolver = new();

    private readonly JsonSerializerOptions _writeOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true
    };

    public void Apply(string stagingDirectory, PackageDescriptor package, InstallationProfile profile)
    {
        // A package whose AppId has no profile entry keeps its files as shipped.
        if (!profile.Applications.TryGetValue(package.AppId, out var application))
        {
            return;
        }

        foreach (var artifact in package.ConfigArtifacts)
        {
            var filePath = _resolver.ResolveArtifactPath(stagingDirectory, artifact);

            // Any artifact type other than Json is handled by the text rules.
            if (artifact.ArtifactType == ConfigArtifactType.Json)
            {
                ApplyJsonRules(filePath, artifact.JsonRules, application);
            }
            else
            {
                ApplyTextRules(filePath, artifact.TextRules, application);
            }
        }
    }

    private void ApplyJsonRules(string filePath, List<JsonRuleDescriptor> rules, ApplicationProfile application)
    {
        // The file's root must be a JSON object, or AsObject throws.
        var root = JsonNode.Parse(File.ReadAllText(filePath))!.AsObject();

        foreach (var rule in rules)
        {
            object? part = rule.RuleType switch
            {
                JsonRuleType.ConnectionStrings => application.ConnectionStrings,
                JsonRuleType.IOSettings => application.IOSettings,
                JsonRuleType.LogsSettings => application.LogsSettings,
                JsonRuleType.HubSettings => application.HubSettings,
                _ => null
            };

            // A rule whose profile part is null, or whose type has no mapping here, leaves the
            // file untouched. In the tests a HubSettings rule with no HubSettings in the profile
            // keeps {"Port":5} as it was.
            if (part == null)
            {
                continue;
            }

            var sectionName = rule.RuleType.ToString();
            // A missing section, or one that is not an object, is replaced by a new empty object
            // before merging.
            if (root[sectionName] is not JsonObject section)
            {
                section = new JsonObject();
                root[sectionName] = section;
            }

            // The merge is key by key, so keys absent from the profile survive. For example,
            // {"Main":"old","Audit":"kept"} merged with {"Main":"Server=db"} becomes
            // {"Main":"Server=db","Audit":"kept"}. Null values are skipped, so they never erase a
            // key.
            foreach (var (key, value) in JsonSerializer.SerializeToNode(part, part.GetType())!.AsObject())
            {
                if (value != null)
                {
                    // A JsonNode can have only one parent, so the value is cloned before it is
                    // attached to this section.
                    section[key] = value.DeepClone();
                }
            }
        }

        File.WriteAllText(filePath, root.ToJsonString(_writeOptions));
    }

    private static void ApplyTextRules(string filePath, List<TextRuleDescriptor> rules, ApplicationProfile application)
    {
        foreach (var rule in rules)
        {
            // When TextContent is null the file keeps its shipped content.
            if (rule.RuleType == TextRuleType.ReplaceContent && application.TextContent != null)
            {
                File.WriteAllText(filePath, application.TextContent);
            }
        }
    }
}
