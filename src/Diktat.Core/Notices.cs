using System.IO;
using System.Reflection;

namespace Diktat;

/// The third-party notices, carried as an embedded resource and written out as a
/// plain file.
static class Notices
{
    public const string FileName = "THIRD-PARTY-NOTICES.txt";

    public static string Text()
    {
        // The resource must be embedded under this exact name, or the stream is null and reading
        // throws.
        using var stream = typeof(Notices).Assembly.GetManifestResourceStream("Diktat.Notices")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static void WriteTo(string dir) =>
        File.WriteAllText(Path.Combine(dir, FileName), Text(), new System.Text.UTF8Encoding(true));

    public static void Open()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path))
        {
            // Without the file beside the program, a copy in the temp folder is opened.
            path = Path.Combine(Path.GetTempPath(), "Privoscribe " + FileName);
            // Overwritten each time, so the temp copy matches this build's text.
            File.WriteAllText(path, Text(), new System.Text.UTF8Encoding(true));
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }
}
