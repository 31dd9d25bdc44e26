/*
 * Runs the engine as a line protocol: each non-blank stdin line is a JSON Request and gets one
 * JSON line back with ok plus a result or an error. One Engine serves every line, so a clean can
 * refer to an earlier scan.
 */
using System.Text;
using System.Text.Json;
using VibeVac.Core;

// vibevac-core serve: one JSON request a line on stdin, one reply a line on stdout, until stdin closes.
if (args is not ["serve"])
{
    Console.Error.WriteLine("Usage: vibevac-core serve");
    // Exit code 2 for any other arguments.
    return 2;
}
var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
var engine = new Engine();
while (await input.ReadLineAsync() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    object reply;
    try
    {
        var request = JsonSerializer.Deserialize<Request>(line, Engine.Json) ?? throw new JsonException();
        reply = new { ok = true, result = await engine.HandleAsync(request) };
    }
    catch (JsonException) { reply = new { ok = false, error = "The scan engine could not read this request." }; }
    catch (Exception error) { reply = new { ok = false, error = error.Message }; }
    await output.WriteLineAsync(JsonSerializer.Serialize(reply, Engine.Json));
}
return 0;
