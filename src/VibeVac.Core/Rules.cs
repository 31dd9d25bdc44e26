using System.Text.Json;

namespace VibeVac.Core;

// The rules document: rules.json beside the engine, or a newer one downloaded from the VibeVac server.
// Folder and cache paths are relative to the home folder, written with '/'.
sealed record Rules(long Version, List<FolderRule> Folders, List<CacheRule> Caches, List<ProjectRule> Projects)
{
    public static readonly string DownloadedPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "VibeVac", "rules.json");

    public static Rules Read(string json) => JsonSerializer.Deserialize<Rules>(json, Engine.Json) ?? throw new JsonException("No rules.");

    // A scan uses the newer of the bundled and the downloaded rules.
    public static Rules Load()
    {
        var bundled = Read(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rules.json")));
        if (!File.Exists(DownloadedPath)) return bundled;
        var downloaded = Read(File.ReadAllText(DownloadedPath));
        return downloaded.Version > bundled.Version ? downloaded : bundled;
    }
}

sealed record FolderRule(string Path, string Category);

sealed record CacheRule(string Id, string Title, string Note, string Category, string Safety, bool Cleanable, List<string> Paths);

// A folder holding a file that matches Marker (e.g. *.csproj) is a project; Outputs are the folders its build makes.
sealed record ProjectRule(string Marker, List<string> Outputs, string Note);
