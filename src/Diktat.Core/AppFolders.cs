using System.IO;

namespace Diktat;

/// Brings folders still on disk under a previous name ("Diktat", "Diktat AI") forward
/// and returns the absolute location every caller builds from.
internal static class AppFolders
{
    public static string Roaming(string name, string oldName) =>
        Migrated(Environment.SpecialFolder.ApplicationData, name, oldName);

    public static string Local(string name, string oldName) =>
        Migrated(Environment.SpecialFolder.LocalApplicationData, name, oldName);

    static string Migrated(Environment.SpecialFolder root, string name, string oldName)
    {
        var path = Environment.GetFolderPath(root);
        return Migrated(Path.Combine(path, name), Path.Combine(path, oldName));
    }

    internal static string Migrated(string folder, string oldFolder)
    {
        // An existing new folder always wins, so the old one is never merged in; with no old
        // folder there is nothing to move.
        if (Directory.Exists(folder) || !Directory.Exists(oldFolder)) return folder;
        try
        {
            // Directory.Move renames within one volume, so the contents come along under the new
            // name.
            Directory.Move(oldFolder, folder);
            return folder;
        }
        catch (Exception)
        {
            // The old folder stays in use while it cannot be moved.
            return oldFolder;
        }
    }
}
