using System.IO;
using System.Windows;

namespace Diktat.Setup;

/// <summary>
/// Startup routing for the setup executable.
/// </summary>
internal static class SetupMode
{
    public const string SetupArg = "/setup";

    /// <summary>
    /// True when this process should show the installer or accept <paramref name="args"/>' uninstall.
    /// </summary>
    public static bool TryRun(System.Windows.Application app, string[] args, ISetupEdition edition)
    {
        bool uninstall = Array.IndexOf(args, SetupEngine.UninstallArg) >= 0;
        // A process whose file name contains "setup" runs the installer even without arguments.
        bool named     = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
                             .Contains("setup", StringComparison.OrdinalIgnoreCase);
        // Without the uninstall argument, a setup-named executable or the setup argument, the
        // normal app starts.
        if (!uninstall && !named && Array.IndexOf(args, SetupArg) < 0) return false;

        // Logs go to the same temp folder the engine uses as download cache.
        Log.Open(Path.Combine(Path.GetTempPath(), "Jalvizo Setup"));
        var window = new SetupWindow(edition, uninstall);
        // The app shuts down when the window closes, since this process shows no other window.
        window.Closed += (_, _) => app.Shutdown();
        window.Show();
        window.Activate();
        return true;
    }
}
