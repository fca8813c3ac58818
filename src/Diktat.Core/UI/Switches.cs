using System.Windows.Controls;

namespace Diktat.UI;

/// <summary>Mirror a checkbox into a backing store via Checked/Unchecked.</summary>
internal static class Switches
{
    public static void OnChanged(this CheckBox box, Func<bool> current, Action<bool> changed)
    {
        void sync()
        {
            var on = box.IsChecked == true;
            // Changes are passed on only when they differ from the stored value, so setting
            // IsChecked from that store does not write it back.
            if (on != current()) changed(on);
        }

        box.Checked += (_, _) => sync();
        box.Unchecked += (_, _) => sync();
    }
}
