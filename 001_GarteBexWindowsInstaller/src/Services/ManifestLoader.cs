/*
 * Loads the installer manifest from a JSON file, matching property names without regard to case,
 * and validates it before returning it. Validation stops at the first broken rule and throws
 * InvalidDataException naming that rule. The caller therefore never gets a manifest lacking a
 * positive version, a base URI, at least one package, or a package's appId, zip name, staging
 * folder or artifact path.
 */
using System.Text.Json;
using GarteBex.Windows.Installer.Manifest;

namespace GarteBex.Windows.Installer.Services;

public sealed class ManifestLoader
{
    private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true
    };

    public InstallerManifest Load(string manifestFilePath)
    {
        if (!File.Exists(manifestFilePath))
        {
            throw new FileNotFoundException("Manifest file not found.", manifestFilePath);
        }

        var json = File.ReadAllText(manifestFilePath);
        // A file holding only JSON null deserializes to null and is reported as unparseable.
        var manifest = JsonSerializer.Deserialize<InstallerManifest>(json, _options)
            ?? throw new InvalidDataException("Manifest file could not be parsed.");

        Validate(manifest);
        return manifest;
    }

    public void Validate(InstallerManifest manifest)
    {
        // A missing version deserializes to 0, so this also rejects manifests without one.
        if (manifest.Version <= 0)
        {
            throw new InvalidDataException("Manifest version must be greater than zero.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Blob.BaseUri))
        {
            throw new InvalidDataException("Blob baseUri is required.");
        }

        if (manifest.Blob.Packages.Count == 0)
        {
            throw new InvalidDataException("At least one package must be declared.");
        }

        // Packages are checked in order, so the error names the first offending appId; a blank
        // appId is caught before the checks whose messages quote it.
        foreach (var package in manifest.Blob.Packages)
        {
            if (string.IsNullOrWhiteSpace(package.AppId))
            {
                throw new InvalidDataException("Package appId is required.");
            }

            if (string.IsNullOrWhiteSpace(package.ZipFileName))
            {
                throw new InvalidDataException($"Package zipFileName is required for appId '{package.AppId}'.");
            }

            if (string.IsNullOrWhiteSpace(package.StagingFolderName))
            {
                throw new InvalidDataException($"Package stagingFolderName is required for appId '{package.AppId}'.");
            }

            foreach (var artifact in package.ConfigArtifacts)
            {
                if (string.IsNullOrWhiteSpace(artifact.RelativePathInPackage))
                {
                    throw new InvalidDataException($"Config artifact relativePathInPackage is required for appId '{package.AppId}'.");
                }
            }
        }
    }
}
