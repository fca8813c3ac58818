namespace Diktat;

/// Each edition keeps its own name, single-instance lock, show signal and
/// startup entry so the two can run side by side.
internal static class Editions
{
    public const string LiteName = "Privoscribe";
    public const string AiName = "Privoscribe AI";
    public const string LiteProcess = "Privoscribe";
    public const string LiteLock = @"Local\Privoscribe.SingleInstance";
    public const string AiLock = @"Local\PrivoscribeAI.SingleInstance";
    public const string LiteShow = @"Local\Privoscribe.Show";
    public const string AiShow = @"Local\PrivoscribeAI.Show";
    public const string OldLiteName = "Diktat";
    public const string OldAiName = "Diktat AI";
    public const string AutostartArg = "/autostart";

    /// <summary>
    /// Each edition passes the other's names, so enabling one removes the other's startup entry.
    /// </summary>
    public static readonly RunEntry LiteAutostart = new(LiteName, AiName, OldLiteName, OldAiName);
    public static readonly RunEntry AiAutostart = new(AiName, LiteName, OldAiName, OldLiteName);
}

/// A Windows startup entry with its previous names. The entry runs the current
/// executable with the "/autostart" argument.
internal sealed class RunEntry(string name, string other, string oldName, string oldOther)
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    readonly string _name = name;
    readonly string _other = other;
    readonly string _oldName = oldName;
    readonly string _oldOther = oldOther;

    static string Command => CommandFor(Environment.ProcessPath ?? "");

    static string CommandFor(string exe) => $"\"{exe}\" {Editions.AutostartArg}";

    public bool IsEnabled
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // Only an entry that matches this executable's command, compared ignoring case, counts
            // as enabled; a stale path reads as off.
            return key?.GetValue(_name) is string value && string.Equals(value, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// Either the current or the previous name counts.
    public bool Exists
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // Any value counts here, even one pointing at another executable.
            return key?.GetValue(_name) != null || key?.GetValue(_oldName) != null;
        }
    }

    /// Whether the other edition has an entry under its current or previous name.
    public bool OtherEnabled
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(_other) != null || key?.GetValue(_oldOther) != null;
        }
    }

    public void Set(bool enabled)
    {
        // With no process path the command becomes a quoted empty path.
        Set(enabled, Environment.ProcessPath ?? "");
    }

    /// Enabling drops the other edition's entries; the entry under the previous
    /// name goes either way.
    public void Set(bool enabled, string exe)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            key.SetValue(_name, CommandFor(exe));
            // Missing values are ignored, so enabling twice or with no other entry does not throw.
            key.DeleteValue(_other, throwOnMissingValue: false);
            key.DeleteValue(_oldOther, throwOnMissingValue: false);
        }
        else key.DeleteValue(_name, throwOnMissingValue: false);
        // Runs in both branches, so the entry under the previous name is gone after any Set.
        key.DeleteValue(_oldName, throwOnMissingValue: false);
    }

    /// Re-registers under the current name when an entry under the previous name
    /// remains or the current entry points at another command.
    public void MoveOld()
    {
        bool move;
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
        {
            // The key is disposed before Set reopens it for writing.
            move = key?.GetValue(_oldName) != null ||
                key?.GetValue(_name) is string value &&
                !string.Equals(value, Command, StringComparison.OrdinalIgnoreCase);
        }
        // Re-registering also removes the other edition's entries, since it goes through the
        // enabling path.
        if (move)
            Set(enabled: true);
    }
}

/// One edition's single-instance show signal.
internal sealed class InstanceSignal : IDisposable
{
    readonly System.Threading.EventWaitHandle _event;
    readonly System.Threading.RegisteredWaitHandle _wait;

    InstanceSignal(System.Threading.EventWaitHandle e, System.Threading.RegisteredWaitHandle w) => (_event, _wait) = (e, w);

    public static InstanceSignal Listen(string name, System.Windows.Threading.Dispatcher dispatcher, Action onSignal)
    {
        // AutoReset releases one waiting callback per Set, so one Ring shows the window once.
        var e = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, name);
        // The callback runs on a pool thread; BeginInvoke moves onSignal onto the UI thread. A
        // timeout of -1 with repeat enabled keeps listening until Dispose.
        var w = System.Threading.ThreadPool.RegisterWaitForSingleObject(e, (_, _) => dispatcher.BeginInvoke(onSignal), null, -1, false);
        return new InstanceSignal(e, w);
    }

    public static void Ring(string name)
    {
        try
        {
            // Opens only an event some running copy created; with none running this does nothing,
            // and any failure is swallowed.
            if (System.Threading.EventWaitHandle.TryOpenExisting(name, out var e)) { e.Set(); e.Dispose(); }
        }
        catch { }
    }

    public void Dispose()
    {
        // Unregister comes first so no callback fires on a disposed event.
        _wait.Unregister(null);
        _event.Dispose();
    }
}
