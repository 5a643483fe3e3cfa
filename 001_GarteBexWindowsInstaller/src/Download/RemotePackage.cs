/*
 * Describes a downloadable package: its name, source URL, and the optional hash and last-modified
 * values that decide whether a local copy is refreshed.
 */
using System;
using System.Text.Json.Serialization;
namespace GarteBex.Windows.Installer.Download;
public sealed class RemotePackage
{
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public DateTimeOffset? LastModifiedUtc { get; set; }
   
}
