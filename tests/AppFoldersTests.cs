/*
 * Checks folder migration in two rounds: an old folder holding a settings file is moved to the new
 * path, then, once the new folder exists, a recreated old folder is left in place and the new path
 * is still returned.
 */
namespace Diktat.Tests;

public class AppFoldersTests
{
    [Fact]
    public void AnOldFolderMovesAndAnExistingNewFolderWins()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        string New = Path.Combine(root, "Privoscribe"), Old = Path.Combine(root, "Diktat");
        Directory.CreateDirectory(Old);
        File.WriteAllText(Path.Combine(Old, "settings.json"), "{}");
        Assert.Equal(New, AppFolders.Migrated(New, Old));
        Assert.True(File.Exists(Path.Combine(New, "settings.json")));
        Assert.False(Directory.Exists(Old));

        Directory.CreateDirectory(Old);
        Assert.Equal(New, AppFolders.Migrated(New, Old));
        Assert.True(Directory.Exists(Old));
        Directory.Delete(root, true);
    }
}
