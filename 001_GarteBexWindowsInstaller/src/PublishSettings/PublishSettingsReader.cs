/*
 * Reads the first publishProfile element whose publishMethod is FTP, ignoring case, from publish
 * settings XML. Its publishUrl, userName and userPWD attributes become an FTP profile.
 */
using System.Xml.Linq;

namespace GarteBex.Windows.Installer.PublishSettings;

public static class PublishSettingsReader
{
    public static FtpPublishProfile ReadFtpProfile(string xmlContent)
    {
        var doc = XDocument.Parse(xmlContent);
        var node = doc.Descendants("publishProfile")
            .FirstOrDefault(x => string.Equals((string?)x.Attribute("publishMethod"), "FTP", StringComparison.OrdinalIgnoreCase));

        if (node == null)
        {
            throw new InvalidOperationException("No publishProfile with publishMethod=\"FTP\" was found in the PublishSettings file.");
        }

        // Missing credentials become empty strings, but a missing or blank publishUrl is rejected
        // below.
        var publishUrl = (string?)node.Attribute("publishUrl") ?? string.Empty;
        var userName = (string?)node.Attribute("userName") ?? string.Empty;
        var userPwd = (string?)node.Attribute("userPWD") ?? string.Empty;

        if (string.IsNullOrWhiteSpace(publishUrl))
        {
            throw new InvalidOperationException("The FTP publish profile does not contain a publishUrl attribute.");
        }

        // The URL must be absolute or Uri throws. For example, an ftp URL with port 990 and path
        // /site/wwwroot gives Port 990 and RemoteRootPath "/site/wwwroot", while a URL at the
        // scheme's default port gives 21.
        var uri = new Uri(publishUrl, UriKind.Absolute);
        return new FtpPublishProfile
        {
            Scheme = uri.Scheme,
            Host = uri.Host,
            Port = uri.IsDefaultPort ? 21 : uri.Port,
            RemoteRootPath = uri.AbsolutePath,
            Username = userName,
            Password = userPwd
        };
    }
}

public sealed class FtpPublishProfile
{
    public string Scheme { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string RemoteRootPath { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
