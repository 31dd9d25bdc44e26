/*
 * Answers engine requests by their Op: a scan measures a folder tree and keeps the result, a clean
 * moves chosen items from that kept result to the recycle bin or trash, a rules check fetches
 * newer rules from the server, and a suggestion posts one entry to the server. Cleaning depends on
 * state left by scanning, since it accepts only the scan ID of the latest scan made by the same
 * instance. Both server requests go through AskServerAsync, which turns transport and format
 * failures into IOException and InvalidDataException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.VisualBasic.FileIO;
using VibeVac.Windows;

namespace VibeVac.Core;

/// <summary>
/// Scan reads Path; clean reads Id as the scan ID and Items as item IDs; rules reads Update;
/// suggest sends Id, Name, Os, Path and Bytes.
/// </summary>
sealed record Request(string Op, string? Path = null, bool Update = false, string? Id = null, string[]? Items = null,
    string? Name = null, string? Os = null, long? Bytes = null);

sealed class Engine
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the two Respect options
    /// make a null or missing value for a non-nullable or required constructor parameter throw
    /// JsonException.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };
    public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    readonly HttpClient http = new();
    ScanResult? latest;
    /// <summary>
    /// Null until the first server answer; a null compares as not later, so the first check always
    /// asks.
    /// </summary>
    DateTime? lastRulesCheck;

    public async Task<object> HandleAsync(Request request) => request.Op switch
    {
        "scan" => Scan(request.Path),
        "clean" => Clean(request.Id, request.Items ?? []),
        "rules" => await CheckRulesAsync(request.Update),
        "suggest" => await SuggestAsync(request),
        _ => throw new InvalidOperationException($"The scan engine doesn't know the request \"{request.Op}\".")
    };

    ScanResult Scan(string? path)
    {
        var root = string.IsNullOrEmpty(path) ? Home : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"The folder {root} doesn't exist.");
        // A fresh Scanner each time because it accumulates state, and replacing latest invalidates
        // every earlier scan ID.
        return latest = new Scanner(Rules.Load()).Scan(root);
    }

    CleanupResult Clean(string? scanId, string[] ids)
    {
        if (latest is null || latest.ScanId != scanId) throw new InvalidOperationException("These results are out of date. Rescan, then clean up again.");
        var moved = 0;
        var failed = new List<CleanupFailure>();
        // Only items marked Cleanable whose ID was requested are used; unknown IDs are ignored.
        foreach (var entry in latest.Items.Where(item => item.Cleanable && ids.Contains(item.Id)).SelectMany(item => item.Entries))
        {
            try
            {
                if (OperatingSystem.IsWindows()) FileSystem.DeleteDirectory(entry.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else RecycleBin.MoveToTrash(entry.Path);
                moved++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // A failure is recorded and the loop goes on; any other exception type ends the
                // whole clean.
                failed.Add(new CleanupFailure(entry.Path, error.Message));
            }
        }
        return new CleanupResult(moved, failed);
    }

    // update:false (the window's hourly timer) asks the server only when this process hasn't in the last 24 hours.
    async Task<RulesResult> CheckRulesAsync(bool update)
    {
        var current = Rules.Load();
        if (!update && lastRulesCheck > DateTime.UtcNow.AddHours(-24)) return new RulesResult(current.Version, "current");
        var rules = await AskServerAsync<Rules>("rules", null);
        // Stamped only after an answer arrives, so a failed request is retried on the next call.
        lastRulesCheck = DateTime.UtcNow;
        if (rules.Version <= current.Version) return new RulesResult(current.Version, "current");
        // The written file has the higher version, so the next Rules.Load picks it over the
        // bundled one.
        Directory.CreateDirectory(Path.GetDirectoryName(Rules.DownloadedPath)!);
        await File.WriteAllTextAsync(Rules.DownloadedPath, JsonSerializer.Serialize(rules, Json));
        return new RulesResult(rules.Version, "updated");
    }

    async Task<SuggestionReply> SuggestAsync(Request request)
    {
        // For example, home /home/u and path /home/u/.cache/pip give ~/.cache/pip.
        var path = request.Path is null ? null : "~/" + Path.GetRelativePath(Home, request.Path).Replace(Path.DirectorySeparatorChar, '/');
        var suggestion = new { request.Id, request.Name, request.Os, path, request.Bytes };
        return await AskServerAsync<SuggestionReply>("suggestions", JsonContent.Create(suggestion, options: Json));
    }

    // GET (content null) or POST {VIBEVAC_SERVER}/{path}, and read the JSON answer.
    async Task<T> AskServerAsync<T>(string path, HttpContent? content)
    {
        var server = Environment.GetEnvironmentVariable("VIBEVAC_SERVER");
        if (string.IsNullOrWhiteSpace(server)) throw new InvalidOperationException("No VibeVac server is set: set VIBEVAC_SERVER to its address.");
        var address = server.TrimEnd('/') + "/" + path;
        try
        {
            using var response = content is null ? await http.GetAsync(address) : await http.PostAsync(address, content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(Json) ?? throw new JsonException();
        }
        catch (HttpRequestException error) { throw new IOException("Couldn't get an answer from the VibeVac server: " + error.Message, error); }
        catch (JsonException) { throw new InvalidDataException("The VibeVac server sent an answer that VibeVac can't read."); }
    }
}
