/*
 * Runs FtpDeploymentTarget against two local FTP servers, one that accepts writes and one that
 * refuses them. The tests seed the "remote" side by writing into the server's WorkDirectory, and
 * they inspect it the same way. They check that a deploy replaces the old tree and later uploads
 * only the changed files. They also check that refused operations surface as AggregateException,
 * that the one-connection variants give the same result, and that a publish-settings profile
 * deploys to its URL path.
 */
using GarteBex.Windows.Installer.Deployment;

namespace GarteBex.Tests;

public class FtpDeploymentTests : IClassFixture<FtpServerFixture>, IClassFixture<ReadOnlyFtpServerFixture>
{
    private readonly FtpServerFixture _ftp;
    private readonly ReadOnlyFtpServerFixture _readOnly;

    public FtpDeploymentTests(FtpServerFixture ftp, ReadOnlyFtpServerFixture readOnly)
    {
        _ftp = ftp;
        _readOnly = readOnly;
    }

    /// <summary>
    /// Creates a stale file and a stale folder with a file inside, directly in the server's tree
    /// under the given root.
    /// </summary>
    private string SeedOldContent(string root)
    {
        var local = Path.Combine(_ftp.WorkDirectory, root);
        Directory.CreateDirectory(Path.Combine(local, "old-folder"));
        File.WriteAllText(Path.Combine(local, "old-folder", "old.txt"), "old");
        File.WriteAllText(Path.Combine(local, "old.txt"), "old");
        return local;
    }

    /// <summary>
    /// The root is relative to the server's WorkDirectory, which the fixture serves as its top
    /// folder.
    /// </summary>
    private FtpDeploymentTarget Target(string root) =>
        new("127.0.0.1", _ftp.Port, FtpServerFixture.User, FtpServerFixture.Password, root, useFtps: false);

    [Fact]
    public async Task DeployAsync_replaces_the_remote_tree_and_skips_unchanged_files_next_time()
    {
        var staging = TestFiles.StagedTree();
        var remote = SeedOldContent("site");
        var target = Target("site");
        var uploaded = new List<string>();
        // Only DeployFast reports are recorded. Adds are locked and the list is sorted before
        // comparing, so the check does not depend on thread or order.
        target.ProgressChanged += (_, e) => { if (e.Operation == "DeployFast") lock (uploaded) uploaded.Add(e.CurrentItem); };

        await new PackageDeployer().DeployAsync(target, staging);

        Assert.False(Directory.Exists(Path.Combine(remote, "old-folder")));
        TestFiles.AssertSameFiles(staging, remote);
        // Path.Combine makes the expected name use the platform's separator, which is the form the
        // event reports.
        Assert.Equal(new[] { "index.html", Path.Combine("sub", "app.dll") }, uploaded.Order());

        uploaded.Clear();
        // Only index.html changes. The second deploy must upload just that file and skip the
        // unchanged sub/app.dll.
        File.WriteAllText(Path.Combine(staging, "index.html"), "<h1>changed</h1>");
        await target.DeployAsync(staging);
        Assert.Equal(new[] { "index.html" }, uploaded);
        TestFiles.AssertSameFiles(staging, remote);
    }

    [Fact]
    public async Task CleanAsync_and_DeployAsync_throw_when_the_server_refuses_deletions_and_uploads()
    {
        var remote = Path.Combine(_readOnly.WorkDirectory, "site");
        Directory.CreateDirectory(remote);
        File.WriteAllText(Path.Combine(remote, "old.txt"), "old");
        var target = new FtpDeploymentTarget("127.0.0.1", _readOnly.Port, FtpServerFixture.User, FtpServerFixture.Password,
            "site", useFtps: false);

        // On the read-only server, clean and deploy must both throw. The assert below then shows
        // nothing on the server changed.
        await Assert.ThrowsAsync<AggregateException>(target.CleanAsync);
        await Assert.ThrowsAsync<AggregateException>(() => target.DeployAsync(TestFiles.StagedTree()));
        Assert.Equal(new[] { "old.txt" }, Directory.GetFileSystemEntries(remote).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CleanoldAsync_and_DeployAsyncold_give_the_same_remote_tree_on_one_connection()
    {
        var staging = TestFiles.StagedTree();
        var remote = SeedOldContent("one-connection");
        // The root is given with leading and trailing slashes here and still maps to the same
        // folder under WorkDirectory.
        await using var target = Target("/one-connection/");
        var operations = new List<string>();
        target.ProgressChanged += (_, e) => operations.Add(e.Operation);

        await target.CleanoldAsync();
        await target.DeployAsyncold(staging);

        Assert.False(File.Exists(Path.Combine(remote, "old.txt")));
        TestFiles.AssertSameFiles(staging, remote);
        Assert.Equal(new[] { "Clean", "Clean", "Clean", "Deploy", "Deploy" }, operations);
    }

    [Fact]
    public async Task PublishSettings_ftp_profile_deploys_to_its_publish_url()
    {
        var staging = TestFiles.StagedTree();
        var xml = $"""
            <publishData>
              <publishProfile publishMethod="FTP" publishUrl="ftp://127.0.0.1:{_ftp.Port}/published/site"
                              userName="{FtpServerFixture.User}" userPWD="{FtpServerFixture.Password}" />
            </publishData>
            """;

        // The /published/site path of the publish URL becomes the remote root, relative to the
        // server's top folder.
        await new PackageDeployer().DeployAsync(PublishSettingsDeploymentFactory.CreateFtpTarget(xml), staging);

        TestFiles.AssertSameFiles(staging, Path.Combine(_ftp.WorkDirectory, "published", "site"));
    }
}
