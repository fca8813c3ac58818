using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Diktat.Engine;
using Diktat.Input;
using Diktat.Localization;
using Diktat.UI;

namespace Diktat;

/// <summary>
/// What the two developer tools do, in ONE place: the self test and the GUI
/// snapshot.
/// </summary>
static class DevTools
{
    /// <summary>
    /// Self test: load the model on one backend, warm it up, transcribe a
    /// canned WAV and write the report beside the WAV.
    /// </summary>
    public static async Task SelfTestAsync(string appDir, string wavPath, bool gpu)
    {
        string report;
        try
        {
            var pcm = ReadWav16kMono(wavPath);
            using var engine = new Transcriber(
                Path.Combine(appDir, "runtime"), Path.Combine(appDir, "models", App.ModelFile));

            var started = DateTime.UtcNow;
            var backend = await engine.LoadAsync(gpu);
            var loadMs = (DateTime.UtcNow - started).TotalMilliseconds;

            await engine.TranscribeAsync(pcm);      // warm-up
            started = DateTime.UtcNow;
            var text = await engine.TranscribeAsync(pcm);
            var runMs = (DateTime.UtcNow - started).TotalMilliseconds;

            report = $"backend: {backend}\nload: {loadMs:0} ms\n" +
                     $"audio: {pcm.Length / (double)Audio.Recorder.SampleRate:0.0} s\nrun: {runMs:0} ms\n" +
                     $"text: {text}\n";
        }
        catch (Exception ex)
        {
            report = $"FAILED: {ex}\n";
        }
        File.WriteAllText(Path.ChangeExtension(wavPath, ".txt"), report);
    }

    /// <summary>
    /// Snapshot mode: render the pill in each visible state, the settings
    /// window and the tray menu to PNG, so the app can be checked as an image
    /// instead of being found through a window search.
    /// </summary>
    public static async Task SnapshotAsync(string folder, string language)
    {
        Directory.CreateDirectory(folder);
        L.Apply(L.Parse(language));

        // Prefixed with the language, so a German and an English run of the
        // same build sit side by side in the folder instead of overwriting.
        var p = L.Code(L.Current) + "-";

        var pill = new PillWindow { SkipPlacement = true, Left = -20000, Top = -20000 };
        var level = 0.75f;

        async Task Shot(string name)
        {
            await Settle(700);
            Save(pill, Path.Combine(folder, p + name + ".png"));
        }

        pill.ShowListening(() => level, false);
        await Shot("1-listening");

        pill.SetHandsFree();
        await Shot("2-hands-free");

        pill.ShowProcessing();
        await Shot("3-processing");

        pill.ShowMessage(L.F("Msg.Welcome", L.F("Hint.Hold", Hotkey.Default.DisplayIn(L.IsGerman))), 10000);
        await Shot("4-message");

        pill.ShowMessage(L.T("Msg.SettingsTip"), 10000);
        await Shot("4b-settings-tip");
        pill.Close();

        // The settings window needs a hook for its hotkey capture; an
        // offscreen dispatcher is enough, it is never fed keystrokes.
        using var hook = new HotkeyHook(System.Windows.Threading.Dispatcher.CurrentDispatcher);
        var settings = new Settings();

        // Off-screen, not behind the taskbar: the taskbar is excluded from
        // capture and shows whatever was behind it at the time.
        void Place(Window w)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = -20000;
            w.Top = -20000;
            w.ShowActivated = false;
        }

        var window = new SettingsWindow(settings, hook, gpu: true, gpuAvailable: true);
        Place(window);
        window.Show();
        await Settle(500);   // slider and combo are rendered on Loaded
        Save(window, Path.Combine(folder, p + "5-settings.png"));
        window.Close();

        // The tray panel: its menu is rendered out on its own.
        using var tray = new TrayIcon();
        tray.Retranslate(L.F("Hint.Hold", Hotkey.Default.DisplayIn(L.IsGerman)));
        tray.SetStatus(L.T("Status.Gpu"));
        await MenuSnapshot.SaveAsync(tray.Menu, Path.Combine(folder, p + "6-tray-menu.png"));
    }

    internal static async Task Settle(int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until)
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Renders the window's content, its margin included so the drawn shadow
    /// shows, twice: once over a dark and once over a light backdrop, one
    /// above the other. The PNG carries 192 DPI at twice the pixel size.
    /// </summary>
    static void Save(Window w, string path) => Save((System.Windows.FrameworkElement)w.Content, path);

    internal static void Save(System.Windows.FrameworkElement root, string path)
    {
        // Surface + visual shadow, the shadow outside the margin and visible.
        var width = (int)(root.ActualWidth + root.Margin.Left + root.Margin.Right);
        var height = (int)(root.ActualHeight + root.Margin.Top + root.Margin.Bottom);

        // Two backdrop colours: the shadow adds over what is behind it.
        {
            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2B, 0x2F, 0x36)), null,
                    new System.Windows.Rect(0, 0, width, height));
                dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF3, 0xF3, 0xF3)), null,
                    new System.Windows.Rect(0, height, width, height));

                var brush = new VisualBrush(root) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top, ViewboxUnits = BrushMappingMode.Absolute };
                brush.Viewbox = new System.Windows.Rect(-root.Margin.Left, -root.Margin.Top, width, height);
                dc.DrawRectangle(brush, null, new System.Windows.Rect(0, 0, width, height));
                dc.DrawRectangle(brush, null, new System.Windows.Rect(0, height, width, height));
            }
            var bmp = new RenderTargetBitmap(width * 2, height * 2 * 2, 192, 192, PixelFormats.Pbgra32);
            bmp.Render(drawing);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(path);
            png.Save(fs);
        }
    }

    /// <summary>
    /// Reads the data chunk of a 16 kHz mono 16-bit PCM WAV.
    /// No header beyond RIFF/WAVE is assumed.
    /// </summary>
    static float[] ReadWav16kMono(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BinaryReader(fs);
        r.ReadBytes(12);
        while (true)
        {
            var tag = new string(r.ReadChars(4));
            var size = r.ReadInt32();
            if (tag == "data")
            {
                var n = size / 2;
                var pcm = new float[n];
                for (var i = 0; i < n; i++) pcm[i] = r.ReadInt16() / 32768f;
                return pcm;
            }
            r.ReadBytes(size + (size & 1));
        }
    }
}
