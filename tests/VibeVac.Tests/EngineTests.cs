/*
 * Runs the real engine against a throwaway home folder and checks what its scan and clean requests
 * return and what they do on disk. EngineHome builds that folder from files of known sizes, points
 * HOME at it and starts the engine through CoreClient. Each test then sends scan requests, and
 * clean requests that name a ScanId and item ids taken from a scan. Each EngineTests instance owns
 * one EngineHome, and disposing it stops the engine and deletes the folder.
 */
using VibeVac.Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VibeVac.Tests;

// A made-up home folder with a cache and two projects, and the real engine started in it through CoreClient, as the window does.
sealed class EngineHome : IDisposable
{
    public readonly string Home = Directory.CreateTempSubdirectory("vibevac-home-").FullName;
    public readonly CoreClient Core;

    public EngineHome(string? server = null)
    {
        // HOME is set before the CoreClient starts at the end of this constructor. With
        // XDG_DATA_HOME cleared, .NET places LocalApplicationData under this home too, and with it
        // the downloaded rules path in Rules.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // A null server removes VIBEVAC_SERVER, so an address set by an earlier EngineHome does
        // not carry over.
        Environment.SetEnvironmentVariable("VIBEVAC_SERVER", server);
        // The written sizes add up to 3000 + 400 + 2 + 5000 + 10 + 700 + 300 + 90 = 9502 bytes,
        // the total the home scan expects.
        Write(".npm/_cacache/index", 3000);
        Write(".docker/desktop/disk.raw", 400);
        Write("code/web/package.json", 2);
        Write("code/web/node_modules/left-pad/index.js", 5000);
        Write("code/app/app.csproj", 10);
        Write("code/app/bin/app.dll", 700);
        Write("code/app/obj/app.assets.json", 300);
        Write("Pictures/cat.png", 90);
        // This link inside code points to code/web. The 9502 total and the two folders listed
        // under code show that the scan neither counts it nor lists it.
        Directory.CreateSymbolicLink(Path.Combine(Home, "code", "link"), Path.Combine(Home, "code", "web"));
        Core = new CoreClient();
    }

    void Write(string path, int bytes)
    {
        var full = Path.Combine(Home, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, new byte[bytes]);
    }

    public Task<ScanResult> ScanAsync(string path) => Core.CallAsync<ScanResult>(new { op = "scan", path });

    public void Dispose()
    {
        Core.Dispose();
        Directory.Delete(Home, true);
    }
}

public sealed class EngineTests : IDisposable
{
    readonly EngineHome engine = new();
    string Home => engine.Home;

    public void Dispose() => engine.Dispose();

    /// <summary>
    /// Follows child folder names down from root. Single throws if a name is missing or appears
    /// twice, which fails the test.
    /// </summary>
    static ScanNode Node(ScanNode root, params string[] names) =>
        names.Aggregate(root, (node, name) => node.Folders.Single(child => child.Name == name));

    [Fact]
    public async Task ScanOfTheHomeFolderMapsTheTreeAndFindsCachesAndProjects()
    {
        var scan = await engine.ScanAsync("");

        Assert.Equal(Home, scan.Root.Path);
        Assert.Equal(9502, scan.Root.Bytes);
        Assert.Equal(scan.Root.Bytes, scan.ScannedBytes);
        // The scan reports version 1, from the bundled rules.json, because no server is set and
        // nothing has been downloaded into this home.
        Assert.Equal(1, scan.RulesVersion);
        Assert.True(scan.TotalBytes >= scan.FreeBytes && scan.FreeBytes > 0);
        var code = Node(scan.Root, "code");
        Assert.Equal(["app", "web"], code.Folders.Select(node => node.Name).Order());
        Assert.Equal(("other", false), (code.Category, code.Known));
        var package = Node(code, "web", "node_modules", "left-pad");
        Assert.Equal(("code", true), (package.Category, package.Known));
        var pictures = Node(scan.Root, "Pictures");
        Assert.Equal(("media", true), (pictures.Category, pictures.Known));

        var npm = scan.Items.Single(item => item.Id == "npm-cache");
        Assert.Equal(("cache", "packages", "safe", true, 3000L), (npm.Kind, npm.Category, npm.Safety, npm.Cleanable, npm.Bytes));
        Assert.Equal(Path.Combine(Home, ".npm"), npm.Entries.Single().Path);
        var projects = scan.Items.Where(item => item.Kind == "project").OrderBy(item => item.Title).ToList();
        Assert.Equal(["app", "web"], projects.Select(item => item.Title));
        // The 1000 bytes for app are bin's 700 plus obj's 300, without app.csproj. The 5000 bytes
        // for web are node_modules alone, without package.json.
        Assert.Equal([1000L, 5000], projects.Select(item => item.Bytes));
        Assert.Equal(["bin", "obj"], projects[0].Entries.Select(entry => entry.Name).Order());
        Assert.All(projects, item => Assert.Equal("code", item.Category));
    }

    [Fact]
    public async Task ScanOfAFolderKeepsTheRuleAboveItAndFindsOnlyWhatIsUnderIt()
    {
        var scan = await engine.ScanAsync(Path.Combine(Home, ".npm", "_cacache"));

        // The scanned folder takes the category of the rule above it. The npm-cache entry is .npm
        // itself, which lies above the scanned folder, so no items are found.
        Assert.Equal(("packages", true, 3000L), (scan.Root.Category, scan.Root.Known, scan.Root.Bytes));
        Assert.Empty(scan.Items);
        // A path that does not exist is refused as an error rather than scanned as empty.
        await Assert.ThrowsAsync<CoreRequestException>(() => engine.ScanAsync(Path.Combine(Home, "missing")));
    }

    [Fact]
    public async Task CleanMovesTheSelectedCleanableEntriesToTheTrash()
    {
        var scan = await engine.ScanAsync("");
        var web = scan.Items.Single(item => item.Title == "web").Id;

        // The clean names the ScanId and item ids from that scan. docker-data is asked for but
        // ends up in neither Moved nor Failed, so .docker/desktop stays in place.
        var result = await engine.Core.CallAsync<CleanupResult>(new { op = "clean", id = scan.ScanId, items = new[] { "npm-cache", web, "docker-data" } });

        Assert.Equal(2, result.Moved);
        Assert.Empty(result.Failed);
        var trash = Path.Combine(Home, ".local", "share", "Trash", "files");
        // Because HOME points here, the trash folder is inside the made-up home, and each cleaned
        // entry keeps its own name.
        Assert.Equal([".npm", "node_modules"], Directory.GetDirectories(trash).Select(Path.GetFileName).Order());
        Assert.False(Directory.Exists(Path.Combine(Home, "code", "web", "node_modules")));
        Assert.True(Directory.Exists(Path.Combine(Home, ".docker", "desktop")));
        Assert.True(Directory.Exists(Path.Combine(Home, "code", "app", "bin")));
    }

    [Fact]
    public async Task CleanOfAnOlderScanIsRefused()
    {
        var old = await engine.ScanAsync("");
        // The second scan makes the first ScanId stale, and the refusal must leave .npm untouched.
        await engine.ScanAsync("");

        await Assert.ThrowsAsync<CoreRequestException>(() => engine.Core.CallAsync<CleanupResult>(new { op = "clean", id = old.ScanId, items = new[] { "npm-cache" } }));
        Assert.True(Directory.Exists(Path.Combine(Home, ".npm")));
    }
}
