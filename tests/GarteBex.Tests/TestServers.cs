/*
 * Test fixtures that start external servers on loopback ports, plus helpers that build zips and
 * staged trees and compare folder trees. ServerFixture chooses a free port and a work folder on
 * construction. A subclass constructor passes its command line to Start, which waits until the
 * port accepts a TCP connection. Dispose kills the whole process tree and deletes the work folder.
 * The blob fixture finds the local node_modules by walking up from the test output folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace GarteBex.Tests;

/// <summary>Starts a server process on a free loopback port and kills it (with its children) at the end.</summary>
public abstract class ServerFixture : IDisposable
{
    /// <summary>
    /// Null until Start runs, so Dispose also copes with a fixture whose Start never ran.
    /// </summary>
    private Process? _process;

    /// <summary>
    /// Fixed when the fixture is created, before subclasses pass it on the server's command line.
    /// </summary>
    public int Port { get; } = FreePort();

    public string WorkDirectory { get; } = Directory.CreateTempSubdirectory("gbx-server-").FullName;

    protected void Start(string fileName, params string[] arguments)
    {
        // Output is redirected and drained asynchronously below, so the child never blocks on a
        // full pipe.
        var startInfo = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        _process = Process.Start(startInfo)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Up to 150 tries 200 ms apart, roughly 30 seconds, ending with the first connection the
        // server accepts.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException)
            {
                // A server that has already exited cannot start listening, so Start throws at once
                // instead of waiting out the remaining tries.
                if (_process.HasExited)
                {
                    break;
                }

                Thread.Sleep(200);
            }
        }

        throw new InvalidOperationException($"{fileName} did not listen on port {Port}.");
    }

    private static int FreePort()
    {
        // Port 0 makes the OS choose a free port. The listener is stopped so the server can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kills the whole tree because the launched command can start child processes that would
        // otherwise keep running.
        _process?.Kill(entireProcessTree: true);
        _process?.WaitForExit();
        Directory.Delete(WorkDirectory, recursive: true);
    }
}

/// <summary>Azurite (npm, installed under tests/) as the blob store; containers are created with public access.</summary>
public sealed class AzuriteFixture : ServerFixture
{
    public AzuriteFixture()
    {
        var tests = AppContext.BaseDirectory;
        // Walks up from the test output folder to the folder holding package.json. TrimEnd lets
        // GetDirectoryName go up a level instead of only dropping a trailing separator.
        while (!File.Exists(Path.Combine(tests, "package.json")))
        {
            tests = Path.GetDirectoryName(tests.TrimEnd('/'))!;
        }

        // With in-memory persistence, all blobs are lost when the fixture is disposed.
        Start(Path.Combine(tests, "node_modules", ".bin", "azurite-blob"), "--silent", "--skipApiVersionCheck",
            "--inMemoryPersistence", "--blobHost", "127.0.0.1", "--blobPort", Port.ToString());
    }

    public string BaseAddress => $"http://127.0.0.1:{Port}/devstoreaccount1";

    public BlobContainerClient Container(string name)
    {
        // Azurite's documented development account.
        var service = new BlobServiceClient("DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
            "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
            $"BlobEndpoint={BaseAddress};");
        var container = service.GetBlobContainerClient(name);
        // Public blob access lets tests and code under test download by plain URL without
        // credentials.
        container.CreateIfNotExists(PublicAccessType.BlobContainer);
        return container;
    }
}

/// <summary>
/// Test classes marked [Collection("Azurite")] share this single fixture instance.
/// </summary>
[CollectionDefinition("Azurite")]
public sealed class AzuriteCollection : ICollectionFixture<AzuriteFixture>
{
}

/// <summary>Debian's pyftpdlib serving WorkDirectory to one user with write access.</summary>
public sealed class FtpServerFixture : ServerFixture
{
    public const string User = "deployer";
    public const string Password = "s3cret";

    public FtpServerFixture()
    {
        // -w gives the user write access. The read-only fixture omits it.
        Start("/usr/bin/python3", "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-w",
            "-d", WorkDirectory, "-u", User, "-P", Password);
    }
}

/// <summary>The same server and user without write access, so it refuses every upload, folder and deletion.</summary>
public sealed class ReadOnlyFtpServerFixture : ServerFixture
{
    public ReadOnlyFtpServerFixture()
    {
        Start("/usr/bin/python3", "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(),
            "-d", WorkDirectory, "-u", FtpServerFixture.User, "-P", FtpServerFixture.Password);
    }
}

/// <summary>
/// Builds test content and compares folder trees.
/// </summary>
public static class TestFiles
{
    /// <summary>A zip holding the given text files plus bin/payload.bin of random bytes, so it stays over 5000 bytes.</summary>
    public static byte[] Zip(params (string Name, string Content)[] files)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray so its central directory is written to the
        // stream.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in files)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }

            using var payload = archive.CreateEntry("bin/payload.bin").Open();
            // Random bytes barely compress, so 8000 of them keep the zip above 5000 bytes.
            payload.Write(RandomNumberGenerator.GetBytes(8000));
        }

        return memory.ToArray();
    }

    /// <summary>A staged tree: index.html, sub/app.dll (random bytes) and the empty folder empty/, dated an hour back.</summary>
    public static string StagedTree()
    {
        var staging = Directory.CreateTempSubdirectory("gbx-staging-").FullName;
        Directory.CreateDirectory(Path.Combine(staging, "sub"));
        Directory.CreateDirectory(Path.Combine(staging, "empty"));
        File.WriteAllText(Path.Combine(staging, "index.html"), "<h1>new</h1>");
        File.WriteAllBytes(Path.Combine(staging, "sub", "app.dll"), RandomNumberGenerator.GetBytes(3000));
        // Only files are back-dated. The folders keep their current times.
        foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
        {
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
        }

        return staging;
    }

    /// <summary>
    /// Compares each expected file byte for byte and then the total file counts, so extra files
    /// fail the check. Empty folders are not compared.
    /// </summary>
    public static void AssertSameFiles(string expectedRoot, string actualRoot)
    {
        foreach (var file in Directory.GetFiles(expectedRoot, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(actualRoot, Path.GetRelativePath(expectedRoot, file));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
        }

        Assert.Equal(Directory.GetFiles(expectedRoot, "*", SearchOption.AllDirectories).Length,
            Directory.GetFiles(actualRoot, "*", SearchOption.AllDirectories).Length);
    }
}
