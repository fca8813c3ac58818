using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace Diktat.Input;

/// <summary>
/// Inserts text through the clipboard and a synthetic Ctrl+V.
/// </summary>
internal static class TextInserter
{
    // What we try to put back.
    private static readonly string[] KeptFormats =
    [
        DataFormats.UnicodeText, DataFormats.Text, DataFormats.Rtf,
        DataFormats.Html, DataFormats.FileDrop, DataFormats.Bitmap, "PNG",
    ];

    /// <summary>
    /// Sends text to the foreground app by swapping the clipboard, pasting, then restoring. The
    /// modifier wait gives up after 150 x 20 ms = 3 s and pastes anyway. Throws when the clipboard
    /// stays locked through every retry.
    /// </summary>
    public static async Task InsertAsync(string text)
    {
        // Wait for the trigger modifiers to come up first. Ctrl+V sent into
        // a held Ctrl, Win, Alt or Shift turns into Ctrl+Win+V,
        // Win+Alt+V or Alt+Shift+V in whichever app is foreground.
        for (var i = 0; i < 150 && AnyModifierDown(); i++)
            await Task.Delay(20);

        // Snapshot whatever is out there before replacing it.
        var previous = Snapshot();

        // The insert carries only Unicode text, so the restore check below compares against
        // exactly this string.
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, text);
        // Stay out of clipboard managers and cloud sync. Plain-stream
        // registered formats, since the .NET format converter cannot map
        // an int[] onto a clipboard handle.
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", new System.IO.MemoryStream(new byte[4]));
        data.SetData("CanIncludeInClipboardHistory", new System.IO.MemoryStream(new byte[4]));
        data.SetData("CanUploadToCloudClipboard", new System.IO.MemoryStream(new byte[4]));

        if (!await TrySetAsync(data))
            throw new InvalidOperationException("The clipboard is busy.");

        // Left Ctrl down, V down, V up, Ctrl up; the order makes the target see one Ctrl+V chord.
        Native.Send(
            Native.Key(Native.VK_LCONTROL),
            Native.Key(Native.VK_V),
            Native.Key(Native.VK_V, up: true),
            Native.Key(Native.VK_LCONTROL, up: true));

        // The target app reads the clipboard asynchronously; give it a
        // beat before restoring.
        await Task.Delay(450);

        // Put the user's clipboard back, but only if the clipboard still
        // holds what we put there. If something else wrote to it since, it
        // is theirs now - restoring over it would silently discard
        // something the user copied on purpose.
        if (previous is null || !ClipboardHolds(text)) return;
        // A failed restore is logged, not thrown, because the text has already been pasted by now.
        try { await TrySetAsync(previous); }
        catch (Exception ex) { Log.Warn("clipboard restore failed: " + ex.Message); }
    }

    /// <summary>
    /// VK_CONTROL, VK_SHIFT and VK_MENU cover both left and right keys; the Win keys have no
    /// combined code, so both are checked.
    /// </summary>
    private static bool AnyModifierDown() =>
        Native.IsDown(Native.VK_LWIN) || Native.IsDown(Native.VK_RWIN) ||
        Native.IsDown(Native.VK_CONTROL) || Native.IsDown(Native.VK_SHIFT) ||
        Native.IsDown(Native.VK_MENU);

    /// <summary>
    /// A plain-data copy of the current clipboard. The live object may hold
    /// virtual formats whose producers are gone by the time we restore, and
    /// restoring that object can fail.
    /// </summary>
    private static DataObject? Snapshot()
    {
        try
        {
            var source = Clipboard.GetDataObject();
            if (source is null) return null;
            var copy = new DataObject();
            // Formats are listed without auto-conversion so only formats the owner really offers
            // are read.
            var present = new System.Collections.Generic.HashSet<string>(source.GetFormats(autoConvert: false));
            // GetData can return null when a delayed-render owner stalls or
            // has already exited; one bad format must not end the restore,
            // so every item is guarded.
            foreach (var format in KeptFormats)
            {
                if (!present.Contains(format)) continue;
                try
                {
                    if (source.GetData(format, autoConvert: false) is { } value)
                        copy.SetData(format, value, autoConvert: false);
                }
                catch { }
            }
            // A snapshot with no kept format is null, which means no restore is attempted.
            return copy.GetFormats(autoConvert: false).Length == 0 ? null : copy;
        }
        catch (Exception ex)
        {
            Log.Warn("clipboard snapshot failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Any read failure counts as "not ours", so restoring is skipped rather than risking
    /// overwriting the user's data.
    /// </summary>
    private static bool ClipboardHolds(string text)
    {
        try { return Clipboard.ContainsText() && Clipboard.GetText() == text; }
        catch { return false; }
    }

    private static async Task<bool> TrySetAsync(DataObject data)
    {
        // Another process may have the clipboard open right now. A short
        // async retry beats failing the insert outright and never blocks
        // the UI thread waiting for it.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // copy: true leaves the data on the clipboard after this process exits.
            try { Clipboard.SetDataObject(data, copy: true); return true; }
            catch (ExternalException) { await Task.Delay(30); }
        }
        // After 10 attempts with 30 ms pauses, about 300 ms, the caller decides what a busy
        // clipboard means.
        return false;
    }
}
