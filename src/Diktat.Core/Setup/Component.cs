using System.IO;

namespace Diktat.Setup;

/// <summary>One installable thing: what it is, where to get it, how to check it, and how to unpack it.</summary>
internal sealed record Component(string Id, string LabelKey, string FileName, string Url, string Sha256, long Bytes,
                                 Unpack Kind, string Target)
{
    /// <summary>
    /// Keep, StripTop and Remove shape what is taken from the download when it is unpacked.
    /// </summary>
    public Func<string, bool>? Keep { get; init; }
    public bool StripTop { get; init; }
    public string[] Remove { get; init; } = [];

    /// <summary>
    /// When set, <see cref="Target"/> is a full path rather than a folder inside the installation.
    /// </summary>
    public bool AbsoluteTarget { get; init; }

    /// <summary>Runs once the component is in place, to finish it off.</summary>
    public Action<string>? After { get; init; }

    /// <summary>Where this component is unpacked, once it has been decided where the installation lives.</summary>
    public string TargetIn(string installDir) =>
        AbsoluteTarget ? Target : Path.Combine(installDir, Target);
}

/// <summary>What we learn about the machine before asking the user anything.</summary>
internal sealed record Machine(bool Nvidia)
{
    /// <summary>
    /// An NVIDIA card counts as present when nvcuda.dll is in the Windows system folder.
    /// </summary>
    public static Machine Detect() =>
        new(File.Exists(Path.Combine(Environment.SystemDirectory, "nvcuda.dll")));
}

/// <summary>
/// What the wizard collects — language, hotkeys, where to put it.
/// </summary>
internal sealed class SetupChoices
{
    /// <summary>The interface language.</summary>
    public Diktat.Localization.AppLanguage Language { get; set; } = Diktat.Localization.L.FromWindows();

    /// <summary>Where Diktat goes.</summary>
    public string InstallDir { get; set; } = "";

    public bool ForPackages { get; set; }

    /// <summary>The push-to-talk key.</summary>
    public Diktat.Input.Hotkey Hotkey { get; set; } = Diktat.Input.Hotkey.Default;

    public bool Toggle { get; set; }
    public Diktat.Input.Hotkey AiHotkey { get; set; }

    /// <summary>Run together with Windows. On by default.</summary>
    public bool Autostart { get; set; } = true;

    public bool DesktopShortcut { get; set; }

    public string ModelId { get; set; }
}

/// <summary>One model the wizard offers, with what it costs in disk space.</summary>
internal sealed record ModelChoice(string Id, string Title, string Note, long Bytes);

/// <summary>
/// Renders the setup and uninstall wizard pages off-screen to PNG in the given language — for reviewing the wording
/// and the layout without installing anything. Needs a real desktop to render onto.
/// </summary>
internal static class SetupSnapshot
{
    public static async Task SaveAsync(ISetupEdition edition, string folder, string language)
    {
        Directory.CreateDirectory(folder);
        Localization.L.Apply(Localization.L.Parse(language));

        // The prefix uses the language that was actually applied, so files are named by its code
        // even when the language is given another way.
        string prefix = Localization.L.Code(Localization.L.Current) + "-";

        foreach (bool uninstall in new[] { false, true })
        {
            var window = new SetupWindow(edition, uninstall)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                Left = -20000, Top = -20000,
                ShowActivated = false
            };

            window.Show();
            // The language is applied to the window after it is shown, as well as globally, so
            // text the window has already built also follows it.
            window.UseLanguage(Localization.L.Parse(language));

            string[] pages = uninstall ? new[] { "Uninstall", "Removed" }
                                       : new[] { "Welcome", "Options", "Install", "Done", "Error" };

            foreach (string page in pages)
            {
                window.ShowForSnapshot(page);
                await Settle(400);
                // File names follow the pattern language-s-page.png for setup and
                // language-u-page.png for uninstall, for example "en-s-welcome.png".
                Save(window, Path.Combine(folder, $"{prefix}{(uninstall ? "u" : "s")}-{page.ToLowerInvariant()}.png"));
            }

            // Each window is closed before the next is created, so the setup and uninstall windows
            // never render at the same time.
            window.Close();
        }
    }

    /// <summary>Lets layout and data binding run before the page is rendered — one Yield is not always enough.</summary>
    private static async Task Settle(int ms)
    {
        // The wait is measured in time rather than in Yield calls, because the number of
        // dispatcher passes that layout and binding need varies.
        DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until) await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The window itself placed on a backdrop, so the picture shows the real shape and shadow rather than a rectangle
    /// with the colours behind it missing.
    /// </summary>
    private static void Save(System.Windows.Window w, string path)
    {
        var content = (System.Windows.FrameworkElement)w.Content;
        const int margin = 24;

        // The margin is added on both sides, so a 500-unit-wide window gives a 548-unit picture.
        double width = content.ActualWidth + margin * 2;
        double height = content.ActualHeight + margin * 2;

        var backdrop = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromRgb(0x3A, 0x4A, 0x5C),
            System.Windows.Media.Color.FromRgb(0x8E, 0x9A, 0xA8), 30);

        var v = new System.Windows.Media.DrawingVisual();

        using (var dc = v.RenderOpen())
        {
            dc.DrawRectangle(backdrop, null, new System.Windows.Rect(0, 0, width, height));
            // Stretch None keeps the window at its laid-out size, placed inside the margin so the
            // backdrop shows on every side.
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(content) { Stretch = System.Windows.Media.Stretch.None }, null,
                             new System.Windows.Rect(margin, margin, content.ActualWidth, content.ActualHeight));
        }

        // Rendering at 1.25 times 96 DPI gives a sharper picture at the same layout size: a 500 by
        // 400 window plus margins is 548 by 448 units, saved as 685 by 560 pixels.
        const double scale = 1.25;
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(width * scale), (int)(height * scale), 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(v);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
