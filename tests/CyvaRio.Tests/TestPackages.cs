/*
 * Helpers for package tests. MakeZip builds a password-protected package zip, and Command fills a
 * container-created PackageCommand whose download URL and SHA-1 checksum point at that zip.
 * PackageHost serves the same bytes when the downloader asks for that URL, so a test maps
 * Command's DownloadUrl to the zip in PackageHost's dictionary. WriteSettings stores settings
 * through the repository before initializing the settings manager, so the manager starts from what
 * was written. WaitForFile polls for the output of the package's script.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Infra.Encryption;
using CyvaRio.Settings;
using CyvaRio.Settings.Models;
using CyvaRio.Settings.Repository;
using CyvaRio.Windows.PlatformImplementations.Commands.Execution.Package;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRio.Tests;

/// <summary>
/// Makes package zips the way the package host serves them, and the agent settings a package
/// needs to run.
/// </summary>
internal static class TestPackages
{
    public const string DownloadHost = "https://downloads.vendor.example/packages/";

    /// <summary>
    /// A Windows package whose "exe" is a shell script that writes its arguments to ran.txt.
    /// </summary>
    public static byte[] MakeZip(string name, string version)
    {
        using var stream = new MemoryStream();
        // The inner using closes the zip stream, which writes the central directory before ToArray
        // reads the bytes. ToArray still works on a closed MemoryStream.
        using (var zip = new ZipOutputStream(stream) { Password = new ZipPasswordProvider().GetPassword(false) })
        {
            // With the "hello" arguments that Command sets, running this script leaves "hello"
            // plus a newline in ran.txt inside the package's folder.
            Add(zip, $"{name}/{name}.exe", "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/ran.txt\"\n");
            Add(zip, $"{name}/{name}.ini", $"version={version}");
        }

        return stream.ToArray();
    }

    private static void Add(ZipOutputStream zip, string entryName, string content)
    {
        zip.PutNextEntry(new ZipEntry(entryName));
        var bytes = Encoding.UTF8.GetBytes(content);
        zip.Write(bytes, 0, bytes.Length);
        zip.CloseEntry();
    }

    /// <summary>
    /// SHA-1 yields 20 bytes, so the result is 40 lowercase hex characters.
    /// </summary>
    public static string HexSha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));

    public static PackageCommand Command(TestAgent agent, string name, string version, byte[] zip) =>
        Command(agent.Services, name, version, zip);

    public static PackageCommand Command(IServiceProvider services, string name, string version, byte[] zip)
    {
        // ActivatorUtilities fills the command's constructor dependencies from the given
        // container. The data fields are set afterwards.
        var command = ActivatorUtilities.CreateInstance<PackageCommand>(services);
        command.Id = Guid.NewGuid();
        command.Name = name;
        command.Version = Version.Parse(version);
        // For the name "tool" this is DownloadHost followed by tool.zip, the exact key PackageHost
        // must hold.
        command.DownloadUrl = DownloadHost + name + ".zip";
        command.Checksum = HexSha1(zip);
        command.RunArguments = "hello";
        command.IsFromGui = true;
        return command;
    }

    public static async Task<AgentSettingsDto> WriteSettings(TestAgent agent, Guid agentId, string environment = "Production",
        AgentStatus? status = null)
    {
        // The account and agent ids are stored encrypted, while Environment and Status stay plain.
        var cryptographer = new SymmetricCryptographer();
        var settings = new AgentSettingsDto
        {
            AccountId = cryptographer.Encrypt("001234567890123456"),
            AgentId = cryptographer.Encrypt(agentId.ToString()),
            Environment = environment,
            Status = status
        };
        await agent.Get<IAgentSettingsRepository>().Write(settings);
        // Runs after Write, so the manager initializes from the settings just stored.
        await agent.Get<IAgentSettingsManager>().Initialize();
        return settings;
    }

    public static async Task<string> WaitForFile(string path, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // An existing but empty file is not yet taken, since a shell redirect creates the file
            // before echo writes to it. After the timeout the method returns null.
            if (File.Exists(path) && new FileInfo(path).Length > 0)
                return await File.ReadAllTextAsync(path);
            await Task.Delay(100);
        }

        return null;
    }
}

/// <summary>
/// Serves files by URL for the package downloader's HTTP client and counts the requests.
/// </summary>
internal sealed class PackageHost(Dictionary<string, byte[]> files) : HttpMessageHandler
{
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Counts every request, including those for unknown URLs.
        Requests++;
        // Matches on the full absolute URL string. Anything not in the dictionary gets a 404.
        return Task.FromResult(files.TryGetValue(request.RequestUri!.ToString(), out var content)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
