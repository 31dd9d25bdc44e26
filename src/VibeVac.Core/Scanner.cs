/*
 * Measures a folder tree and collects cleanup items from the rules. The constructor maps each rule
 * path, resolved against the home folder, to a category; Walk recurses depth-first, giving each
 * folder the category of its nearest ruled ancestor, recording every node by path and adding an
 * item for each project with build outputs. Scan then matches cache paths against the recorded
 * nodes. A Scanner keeps nodes, items and the skip count across calls, so each one serves a single
 * scan.
 */
using System.IO.Enumeration;
using VibeVac.Windows;

namespace VibeVac.Core;

sealed record ScanResult(
    string ScanId, ScanNode Root, List<CleanupItem> Items, long TotalBytes, long FreeBytes, long ScannedBytes, int Skipped, long RulesVersion);

sealed record ScanNode(string Name, string Path, long Bytes, string Category, List<ScanNode>? Children, bool Known);

// Walks a folder's whole tree (links are not followed) and finds what the rules recommend under it.
sealed class Scanner
{
    static readonly StringComparer PathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    readonly Rules rules;
    readonly Dictionary<string, (string Category, bool Cache)> ruled = new(PathComparer);
    readonly Dictionary<string, ScanNode> nodes = new(PathComparer);
    readonly List<CleanupItem> items = [];
    int skipped;

    public Scanner(Rules rules)
    {
        this.rules = rules;
        // Caches are added after folders, so a path named by both takes the cache entry.
        foreach (var folder in rules.Folders) ruled[FromHome(folder.Path)] = (folder.Category, false);
        foreach (var cache in rules.Caches)
            foreach (var path in cache.Paths) ruled[FromHome(path)] = (cache.Category, true);
    }

    static string FromHome(string path) => Path.GetFullPath(Path.Combine(Engine.Home, path));

    public ScanResult Scan(string root)
    {
        var (category, known) = ("other", false);
        // The root's own rule is applied in Walk; here its ancestors are searched, nearest first,
        // so a scan started inside a ruled folder inherits that folder's category.
        for (var above = Path.GetDirectoryName(root); above is not null; above = Path.GetDirectoryName(above))
            if (ruled.TryGetValue(above, out var rule)) { (category, known) = (rule.Category, true); break; }
        var tree = Walk(new DirectoryInfo(root), category, known, findProjects: true);
        foreach (var cache in rules.Caches)
        {
            // Cache paths outside the scanned tree or absent from disk have no node and are left
            // out.
            var entries = cache.Paths.Select(FromHome).Where(nodes.ContainsKey).Select(path => Entry(nodes[path])).ToList();
            if (entries.Count > 0)
                items.Add(new CleanupItem(cache.Id, cache.Title, cache.Note, cache.Category, cache.Safety, "cache",
                    entries.Sum(entry => entry.Bytes), entries, cache.Cleanable));
        }
        var volume = new DriveInfo(root);
        return new ScanResult(Guid.NewGuid().ToString("N"), tree, items, volume.TotalSize, volume.AvailableFreeSpace,
            tree.Bytes, skipped, rules.Version);
    }

    ScanNode Walk(DirectoryInfo folder, string category, bool known, bool findProjects)
    {
        // Below a cache folder no more projects are sought.
        if (ruled.TryGetValue(folder.FullName, out var rule))
            (category, known, findProjects) = (rule.Category, true, findProjects && !rule.Cache);
        FileSystemInfo[] entries = [];
        // An unreadable folder counts once as skipped and is sized as empty.
        try { entries = folder.GetFileSystemInfos(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { skipped++; }
        // The first project rule whose marker matches a file here wins, e.g. *.csproj matching
        // App.csproj.
        var project = findProjects
            ? rules.Projects.FirstOrDefault(project => entries.Any(entry => entry is FileInfo && FileSystemName.MatchesSimpleExpression(project.Marker, entry.Name)))
            : null;
        if (project is not null) (category, known) = ("code", true);

        long bytes = 0;
        var children = new List<ScanNode>();
        var outputs = new List<CleanupEntry>();
        foreach (var entry in entries)
        {
            // Links and junctions are neither followed nor counted.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            if (entry is FileInfo file) { bytes += file.Length; continue; }
            var output = project?.Outputs.Contains(entry.Name) == true;
            // Project detection stops inside an output folder.
            var child = Walk((DirectoryInfo)entry, category, known, findProjects && !output);
            children.Add(child);
            if (output) outputs.Add(Entry(child));
        }
        // Children is null for a folder with no subfolders.
        var node = new ScanNode(folder.Name, folder.FullName, bytes + children.Sum(child => child.Bytes), category, children.Count > 0 ? children : null, known);
        nodes[node.Path] = node;

        if (outputs.Count > 0)
            items.Add(new CleanupItem("project:" + node.Path, node.Name, project!.Note, "code", "safe", "project",
                outputs.Sum(entry => entry.Bytes), outputs, true));
        return node;
    }

    static CleanupEntry Entry(ScanNode node) => new(node.Name, node.Path, node.Bytes);
}
