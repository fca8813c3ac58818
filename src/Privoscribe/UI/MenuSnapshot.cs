using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Diktat.UI;

/// <summary>
/// Renders a context menu to PNG for the snapshot tool. A menu only lays out while it is open,
/// so it is opened off-screen for the shot and closed again.
/// </summary>
internal static class MenuSnapshot
{
    public static async Task SaveAsync(ContextMenu menu, string path)
    {
        menu.Placement = PlacementMode.AbsolutePoint;
        menu.HorizontalOffset = -20000;
        menu.VerticalOffset = -20000;
        menu.IsOpen = true;
        try
        {
            await DevTools.Settle(500);
            DevTools.Save(menu, path);
        }
        finally { menu.IsOpen = false; }
    }
}
