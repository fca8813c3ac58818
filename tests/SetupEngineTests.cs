/*
 * Exercises SetupEngine across several paths. It unpacks tar.gz and zip archives with keep and
 * remove filters, downloads a part from a local HTTP server under a hash check, and reuses a file
 * already in the packages folder. It also decides which recorded parts must be installed again and
 * where the install folder goes. Each test works in a temporary folder of its own.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Diktat.Setup;

namespace Diktat.Tests;

public class SetupEngineTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Builds a component from the given unpack kind, file, URL and hash, with every other value
    /// fixed; tests adjust it further with a with expression.
    /// </summary>
    static Component Part(Unpack kind, string file = "part.bin", string url = "", string sha = "") =>
        new("test", "Setup.PartModel", file, url, sha, 0, kind, "runtime");

    [Fact]
    public void ATarGzIsUnpackedBelowItsTopFolderAndNothingEscapes()
    {
        var archive = Path.Combine(_dir, "a.tar.gz");
        using (var gz = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
        using (var tar = new TarWriter(gz))
            foreach (var name in new[] { "pkg/bin/a.dll", "pkg/ggml-vulkan.dll", "pkg/skip.txt", "root.txt", "pkg/../../evil.txt" })
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream("x"u8.ToArray()) });

        var target = Path.Combine(_dir, "out", "runtime");
        // The top folder pkg is stripped, skip.txt is dropped by Keep, ggml-vulkan.dll is dropped
        // by Remove, and root.txt is not kept. The entry that climbs out with .. is written
        // neither into the target nor above it.
        SetupEngine.Extract(Part(Unpack.TarGz) with { StripTop = true, Keep = n => n != "skip.txt", Remove = ["ggml-vulkan.dll"] }, archive, target);
        Assert.Equal(["bin/a.dll"], Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(target, f)));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
    }

    [Fact]
    public void AZipIsFlattenedToTheFilesItKeeps()
    {
        var archive = Path.Combine(_dir, "a.whl");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (var name in new[] { "nvidia/cuda/bin/cudart64_12.dll", "nvidia/other.txt" })
                using (var s = zip.CreateEntry(name).Open()) s.Write("x"u8);

        var target = Path.Combine(_dir, "runtime");
        // Zip entries lose their folders, and only the files that pass Keep land directly in the
        // target.
        SetupEngine.Extract(Part(Unpack.Zip) with { Keep = n => n == "cudart64_12.dll" }, archive, target);
        Assert.Equal(["cudart64_12.dll"], Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    }

    [Fact]
    public async Task APartIsDownloadedOnlyWhenNeededAndKeptOnlyWhenItsHashIsRight()
    {
        var body = "model bytes"u8.ToArray();
        var sha = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        int requests = 0;
        // Port 0 lets the system pick a free port; the probe is stopped so that HttpListener can
        // bind that port right after.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // The server returns the same body for any path and counts requests, so the test can tell
        // whether a download took place.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                Interlocked.Increment(ref requests);
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        var url = $"http://127.0.0.1:{port}/model.gguf";
        var progress = new Progress<PartProgress>();

        var file = Path.Combine(_dir, "models", "model.gguf");
        Assert.Equal(file, await SetupEngine.AcquireAsync(Part(Unpack.None, "model.gguf", url, sha), file, progress, default));
        Assert.Equal(body, File.ReadAllBytes(file));
        Assert.Equal(1, requests);

        var bad = Path.Combine(_dir, "bad.gguf");
        // A hash that does not match the body makes the call throw; neither the file nor its .part
        // file is left behind, yet one more request was made.
        await Assert.ThrowsAnyAsync<Exception>(() => SetupEngine.AcquireAsync(Part(Unpack.None, "bad.gguf", url, new string('0', 64)), bad, progress, default));
        Assert.False(File.Exists(bad));
        Assert.False(File.Exists(bad + ".part"));
        Assert.Equal(2, requests);

        var shipped = Path.Combine(SetupEngine.PackagesFolder, $"shipped-{Guid.NewGuid()}.bin");
        Directory.CreateDirectory(SetupEngine.PackagesFolder);
        File.WriteAllBytes(shipped, body);
        // A file of that name already in the packages folder, with the right hash, is returned
        // where it lies, and no request is made.
        Assert.Equal(shipped, await SetupEngine.AcquireAsync(Part(Unpack.None, Path.GetFileName(shipped), url, sha), Path.Combine(_dir, "x.bin"), progress, default));
        Assert.Equal(2, requests);
        File.Delete(shipped);
    }

    [Fact]
    public void ARecordedPartWhoseFilesAreGoneIsNeededAgain()
    {
        // Records every speech part for Machine(false) as installed in install.json, keyed by id
        // with its hash.
        var parts = SpeechParts.For(new Machine(false)).ToList();
        File.WriteAllText(Path.Combine(_dir, "install.json"),
            System.Text.Json.JsonSerializer.Serialize(new { Parts = parts.ToDictionary(p => p.Id, p => p.Sha256) }));
        var choices = new SetupChoices { InstallDir = _dir };
        Directory.CreateDirectory(Path.Combine(_dir, "runtime"));
        // With the runtime folder present but no model file, only parakeet is needed again.
        Assert.Equal(["parakeet"], SetupEngine.Needed(new LiteSetup(), choices).Select(p => p.Id));

        Directory.Delete(Path.Combine(_dir, "runtime"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "models")).FullName, "parakeet-ultra-Q8_0.gguf"), "");
        // Removing the runtime folder and creating the model file turns the answer to speech-cpu.
        Assert.Equal(["speech-cpu"], SetupEngine.Needed(new LiteSetup(), choices).Select(p => p.Id));
    }

    [Fact]
    public void APickedFolderGetsTheEditionsNameInsideIt()
    {
        // A picked folder without the edition's name gets a subfolder of that name, while a folder
        // whose name matches it ignoring case is used as is.
        Assert.Equal(Path.Combine("/home/you", "Privoscribe"), SetupEngine.FolderInside("Privoscribe", "/home/you"));
        Assert.Equal("/apps/privoscribe", SetupEngine.FolderInside("Privoscribe", "/apps/privoscribe"));
    }

    /// <summary>
    /// Only checks that the embedded text is found and contains a known library name.
    /// </summary>
    [Fact]
    public void TheNoticesAreEmbedded() => Assert.Contains("NAudio", Notices.Text());
}
