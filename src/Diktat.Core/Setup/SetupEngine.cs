using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using Diktat.Localization;

namespace Diktat.Setup;

/// <summary>
/// Installs an edition. Every step is idempotent: parts whose file already has the right SHA256
/// are skipped, so a second click or a weak connection resumes instead of starting over. The
/// catalog from <see cref="ISetupEdition"/> says what belongs in this machine; this class only
/// does the filesystem and registry work and keeps no UI reference.
/// </summary>
internal static partial class SetupEngine
{
    /// <summary>What Apps &amp; features passes on remove.</summary>
    public const string UninstallArg = "/uninstall";

    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string StateFile = "install.json";
    private const string Publisher = "Jalvizo";

    /// <summary>
    /// The single HTTP client. A timeout would cancel a 700 MB model half way on a slow line,
    /// so downloads are open-ended and a read that receives nothing for <see cref="Stall"/> is cut off.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    private static readonly TimeSpan Stall = TimeSpan.FromSeconds(45);

    private static HttpClient CreateHttp() => new()
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders = { UserAgent = { new System.Net.Http.Headers.ProductInfoHeaderValue("Jalvizo-Setup", "1.0") } },
    };

    /// <summary>The folder offered in the dialog. A chosen parent always gets the edition's own name added inside it.</summary>
    public static string DefaultFolder(ISetupEdition e) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", e.Name);

    /// <summary>
    /// Picking "C:\Users\you" must not put the app next to Documents and Downloads. The dialog
    /// itself never asks for a name, so the same rule lives here.
    /// </summary>
    public static string FolderInside(string name, string picked) =>
        Path.GetFileName(picked.TrimEnd('\\')).Equals(name, StringComparison.OrdinalIgnoreCase)
            ? picked.TrimEnd('\\')
            : Path.Combine(picked, name);

    /// <summary>Shipped parts, next to the setup executable.</summary>
    public static string PackagesFolder => Path.Combine(AppContext.BaseDirectory, "packages");
    private static string CacheFolder => Path.Combine(Path.GetTempPath(), "Jalvizo Setup");
    private static string LocalPackage(Component c) => Path.Combine(PackagesFolder, c.FileName);

    /// <summary>
    /// The version and folder recorded by a previous run, or nothing. The folder is only trusted
    /// while its executable is still there; a leftover registry key pointing at a deleted folder
    /// is the same as not installed, so running it again does not offer Uninstall for air.
    /// </summary>
    public static (string Version, string Dir)? Installed(ISetupEdition e)
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallRoot + e.RegistryKey);
        if (key?.GetValue("InstallLocation") is not string dir || !File.Exists(Path.Combine(dir, e.ExeName))) return null;
        return (key.GetValue("DisplayVersion") as string ?? "", dir);
    }

    /// <summary>
    /// What the next run is going to remove and redo, before the user confirms it. Computed
    /// after the components exist, so a folder picked at this step is still answered truthfully.
    /// The install-state file is read but never written here; the install call does that later.
    /// </summary>
    public static List<Component> Needed(ISetupEdition e, SetupChoices c)
    {
        var state = InstallState.Load(c.InstallDir);
        return e.Components(Machine.Detect(), c).Where(p => !state.Has(p, c.InstallDir)).ToList();
    }

    /// <summary>What is left to download for this choice: zero once every part is already on disk.</summary>
    public static long DownloadBytes(IEnumerable<Component> parts) => parts.Where(p => !File.Exists(LocalPackage(p))).Sum(p => p.Bytes);

    /// <summary>
    /// Carries out the choice. <paramref name="progress"/> is called with the component being
    /// handled and the bytes done, from whatever thread the work runs on.
    /// </summary>
    public static async Task InstallAsync(ISetupEdition e, SetupChoices c, IProgress<PartProgress> progress, CancellationToken ct)
    {
        var dir = c.InstallDir;
        Directory.CreateDirectory(dir);
        Log.Info($"setup {e.Name} {e.Version} into {dir}");
        StopRunning(dir);
        var state = InstallState.Load(dir);

        foreach (var part in e.Components(Machine.Detect(), c).Where(p => !state.Has(p, c.InstallDir)))
        {
            ct.ThrowIfCancellationRequested();
            var target = part.TargetIn(dir);
            // Only unpacked parts go through the temp cache; a plain file is fetched straight into
            // its target, so Extract later finds it already in place.
            var file = part.Kind == Unpack.None ? Path.Combine(target, part.FileName) : Path.Combine(CacheFolder, part.FileName);
            var src = await AcquireAsync(part, file, progress, ct);
            Log.Info($"{part.Id}: {src}");
            try { Extract(part, src, target); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            { throw new SetupException(L.F("Setup.ErrUnpack", L.T(part.LabelKey), ex.Message), ex); }
            // The After hook gets the path a plain file would have, built even for archive kinds.
            part.After?.Invoke(Path.Combine(target, part.FileName));
            // Only a cache copy is deleted; a source from the packages folder next to the setup
            // executable is left for the next run.
            if (part.Kind != Unpack.None && src.StartsWith(CacheFolder, StringComparison.OrdinalIgnoreCase))
                File.Delete(src);
            state.Mark(part);
            // The state file is rewritten after each part, so a cancel or a broken line costs at
            // most the part in hand, and the next run skips the rest by hash.
            state.Save(dir, e.Version);
        }

        var exe = Path.Combine(dir, e.ExeName);
        var self = Environment.ProcessPath ?? throw new SetupException("no process path", null);
        // When the setup runs from the install folder itself, copying onto its own file would
        // fail, so the copy is skipped.
        if (!SamePath(self, exe))
            File.Copy(self, exe, true);
        Notices.WriteTo(dir);
        // Saved once more so the version is recorded even when every part was already done and the
        // loop never ran.
        state.Save(dir, e.Version);
        Register(e, dir, exe);

        var desktop = DesktopShortcut(e);
        StartMenu.Write(StartMenu.PathFor(e.Name), exe, L.T(e.DescriptionKey));
        if (c.DesktopShortcut) StartMenu.Write(desktop, exe, L.T(e.DescriptionKey));
        else if (File.Exists(desktop)) File.Delete(desktop); // an upgrade turns it off again

        e.Autostart.Set(c.Autostart, exe);
        e.Apply(c);
        Log.Info("setup done");
    }

    private static string DesktopShortcut(ISetupEdition e) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), e.Name + ".lnk");

    private static async Task<string> HashAsync(string path, Component part, IProgress<PartProgress> progress, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await HashIntoAsync(path, sha, b => progress.Report(new PartProgress(part, b, true)), ct);
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    private static async Task HashIntoAsync(string path, IncrementalHash sha, Action<long> bytes, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        var buf = new byte[1 << 20];
        long done = 0;
        int n;
        while ((n = await fs.ReadAsync(buf, ct)) > 0) { sha.AppendData(buf, 0, n); bytes(done += n); }
    }

    /// <summary>
    /// Unpacks <paramref name="part"/> from <paramref name="file"/> into <paramref name="target"/>,
    /// flattening the archive's top folder when the part asks for it.
    /// </summary>
    internal static void Extract(Component part, string file, string target)
    {
        Directory.CreateDirectory(target);
        var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;

        switch (part.Kind)
        {
            case Unpack.TarGz:
                using (var fs = File.OpenRead(file))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                using (var tar = new System.Formats.Tar.TarReader(gz))
                {
                    System.Formats.Tar.TarEntry entry;
                    while ((entry = tar.GetNextEntry(false)) is not null)
                    {
                        // Directories, links and other entry types are skipped; folders are
                        // created from the file paths instead.
                        if (entry.EntryType != System.Formats.Tar.TarEntryType.RegularFile
                            && entry.EntryType != System.Formats.Tar.TarEntryType.V7RegularFile) continue;
                        var path = entry.Name.Replace('\\', '/');
                        if (path.StartsWith("./", StringComparison.Ordinal)) path = path[2..];
                        if (part.StripTop)
                        {
                            int slash = path.IndexOf('/');
                            // With StripTop, an entry lying directly at the archive root has no
                            // top folder to drop and is ignored.
                            if (slash < 0) continue;
                            path = path[(slash + 1)..];
                        }
                        // Keep sees only the file name, so a filter cannot tell two same-named
                        // files in different folders apart.
                        if (path.Length == 0 || part.Keep?.Invoke(Path.GetFileName(path)) == false) continue;
                        var to = Path.GetFullPath(Path.Combine(target, path));
                        // An entry whose combined path leaves the target folder, such as one
                        // holding "..", is skipped; root ends in a separator so a sibling like
                        // "runtime2" cannot pass the prefix test.
                        if (!to.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // path traversal
                        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                        entry.ExtractToFile(to, true);
                    }
                }
                break;

            case Unpack.Zip:
                using (var z = ZipFile.OpenRead(file))
                    foreach (var entry in z.Entries)
                    {
                        if (entry.Name.Length == 0 || part.Keep?.Invoke(entry.Name) == false) continue;
                        // Only entry.Name is used, so a zip's inner folders are flattened into
                        // target; two entries with the same name overwrite each other, the later
                        // winning.
                        entry.ExtractToFile(Path.Combine(target, entry.Name), true);
                    }
                break;

            case Unpack.None:
                {
                    var dest = Path.Combine(target, part.FileName);
                    // A hard link avoids a second copy of large files when the source is on the
                    // same volume; when linking fails, a full copy is made.
                    if (!SamePath(file, dest) && !TryHardLink(dest, file))
                        File.Copy(file, dest, true);
                    break;
                }
        }

        // Remove runs after unpacking, so a file the archive itself just wrote is deleted too.
        foreach (var stale in part.Remove)
            if (File.Exists(Path.Combine(target, stale)))
                File.Delete(Path.Combine(target, stale));
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

    private static bool TryHardLink(string link, string existing)
    {
        // CreateHardLinkW fails when the link path already exists, so an older file is removed
        // first.
        if (File.Exists(link)) File.Delete(link);
        return CreateHardLinkW(link, existing, 0);
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Processes running from inside <paramref name="dir"/>, other than this one, are killed
    /// before their files are overwritten.
    /// </summary>
    public static void StopRunning(string dir)
    {
        // The trailing separator keeps a folder like "Diktat2" from matching "Diktat".
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int self = Environment.ProcessId;
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                if (p.Id == self) { continue; }
                // Reading MainModule throws for processes of other users or higher integrity; the
                // empty catch skips those.
                if (p.MainModule?.FileName is { } f && f.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info($"stopping {p.ProcessName} ({p.Id})");
                    p.Kill();
                    // Waits up to 5 seconds so the files are released before they are overwritten;
                    // a process that takes longer is not waited for further.
                    p.WaitForExit(5000);
                }
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    private static void Register(ISetupEdition e, string dir, string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallRoot + e.RegistryKey);
        key.SetValue("DisplayName", e.Name);
        key.SetValue("DisplayVersion", e.Version);
        key.SetValue("Publisher", Publisher);
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", dir);
        key.SetValue("UninstallString", $"\"{exe}\" {UninstallArg}");
        key.SetValue("URLInfoAbout", "https://jalvizo.example");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The large data folder lives outside the install folder but is counted, so the size shown
        // covers the models.
        long bytes = FolderBytes(dir) + (e.LargeDataFolder is { } large ? FolderBytes(large) : 0);
        // EstimatedSize is in kilobytes and a DWORD; sizes above int.MaxValue KB are clamped.
        // Example: 740,363,168 bytes gives 723,011.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
    }

    public static long FolderBytes(string dir)
    {
        // Any error while walking the folder, such as a file vanishing, yields 0 rather than
        // failing registration.
        try { return Directory.Exists(dir) ? new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// The packages tool: fetches exactly the parts <see cref="InstallAsync"/> would fetch on
    /// every supported machine, verifies them, and leaves them in <paramref name="folder"/> for
    /// the release build. The catalog is the one the installer reads, so a part can never be
    /// listed here and missing there.
    /// </summary>
    public static async Task FetchPackagesAsync(ISetupEdition e, string folder, Action<string> report, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        var c = e.Current();
        c.ForPackages = true;
        // The packages are built with one fixed model choice.
        if (e.HasAi) c.ModelId = "e2b";
        // Both an Nvidia and a non-Nvidia machine are asked, so the offline folder holds the CUDA
        // parts as well; parts both return are kept once by Id.
        var parts = e.Components(new Machine(true), c).Concat(e.Components(new Machine(false), c))
            .GroupBy(p => p.Id).Select(g => g.First()).ToList();
        foreach (var part in parts)
        {
            var dest = Path.Combine(folder, part.FileName);
            await AcquireAsync(part, dest, new Progress<PartProgress>(_ => { }), ct);
            report($"{part.FileName}  {part.Bytes:N0} bytes  ok");
        }
    }

    /// <summary>
    /// Removes the registration, the shortcuts and the autostart entry, and on request the
    /// settings and the models.
    /// </summary>
    public static void Uninstall(ISetupEdition e, bool removeSettings, bool removeModels)
    {
        // With no valid registration, the folder the running executable sits in is used.
        var dir = Installed(e)?.Dir ?? AppContext.BaseDirectory;
        StopRunning(dir);
        e.Autostart.Set(false);
        // Both shortcuts, whichever of them exist.
        foreach (var lnk in new[] { StartMenu.PathFor(e.Name), DesktopShortcut(e) })
            if (File.Exists(lnk)) File.Delete(lnk);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + e.RegistryKey, false);
        if (removeSettings) TryDelete(e.DataFolder);
        if (removeModels && e.LargeDataFolder is not null) TryDelete(e.LargeDataFolder);

        // Only a folder carrying the edition's own name and the state file is removed whole,
        // a few seconds later, once this process has exited.
        if (File.Exists(Path.Combine(dir, StateFile)) && Path.GetFileName(dir.TrimEnd('\\')) == e.Name)
        {
            // ping -n 3 waits about two seconds so this process can exit and release its
            // executable before rmdir runs.
            var start = new System.Diagnostics.ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"%SETUP_REMOVE_DIR%\"")
            { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            // The path goes through an environment variable rather than the command text, so
            // quotes or ampersands in it cannot alter the cmd line.
            start.Environment["SETUP_REMOVE_DIR"] = dir.TrimEnd('\\');
            System.Diagnostics.Process.Start(start);
        }
    }

    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) { Log.Warn($"not deleted: {dir}: {ex.Message}"); }
    }

    /// <summary>Which parts are done, by SHA256. Kept next to the files so a moved folder stays valid.</summary>
    private sealed class InstallState
    {
        public Dictionary<string, string> Parts { get; set; } = new();
        public string Version { get; set; } = "";

        /// <summary>A part whose extracted folder or file is gone is not done, whatever the state file says.</summary>
        public bool Has(Component c, string dir) =>
            Parts.TryGetValue(c.Id, out var h) && h == c.Sha256
            && (c.Kind != Unpack.None ? Directory.Exists(c.TargetIn(dir)) : File.Exists(Path.Combine(c.TargetIn(dir), c.FileName)));
        public void Mark(Component c) => Parts[c.Id] = c.Sha256;

        public static InstallState Load(string dir)
        {
            try
            {
                // a hand-edited file must not cost the end user their progress
                var p = Path.Combine(dir, StateFile);
                // A file that parses to null counts as empty state, so every part is installed
                // again.
                if (File.Exists(p)) return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(p)) ?? new();
            }
            catch { }
            return new();
        }

        public void Save(string dir, string version)
        {
            Version = version;
            File.WriteAllText(Path.Combine(dir, StateFile), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
