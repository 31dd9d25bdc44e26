// Stand-in for the Windows Recycle Bin, which exists only on Windows (where the engine uses the shell's).
// Elsewhere the engine moves each cleaned entry into the trash folder under the home folder,
// ~/.local/share/Trash/files, from where it can still be restored. Compiled into vibevac-core.
namespace VibeVac.Core;

static class RecycleBin
{
    public static void MoveToTrash(string path)
    {
        var trash = Path.Combine(Engine.Home, ".local", "share", "Trash", "files");
        Directory.CreateDirectory(trash);
        var name = Path.GetFileName(path);
        var target = Path.Combine(trash, name);
        for (var copy = 2; Path.Exists(target); copy++) target = Path.Combine(trash, $"{name}.{copy}");
        Directory.Move(path, target);
    }
}
