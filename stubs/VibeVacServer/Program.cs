// Stand-in for the VibeVac server, which can't be had here. On 127.0.0.1 and the given port it serves the
// given rules file at GET /rules, and keeps each cleanup support request POSTed to /suggestions as
// <requests folder>/<id>.json, one per id (a retry with the same id is not kept twice), answering {"id":...}.
using System.Net;
using System.Text.Json;

if (args is not [var portText, var rulesFile, var requestsFolder] || !int.TryParse(portText, out var port))
{
    Console.Error.WriteLine("Usage: VibeVacServer <port> <rules.json> <requests folder>");
    return 2;
}
Directory.CreateDirectory(requestsFolder);
var prefix = $"http://127.0.0.1:{port}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"VibeVac server stand-in listening on {prefix}");
while (true)
{
    var context = await listener.GetContextAsync();
    var (request, response) = (context.Request, context.Response);
    byte[] body = [];
    try
    {
        if (request is { HttpMethod: "GET", Url.AbsolutePath: "/rules" })
            body = await File.ReadAllBytesAsync(rulesFile);
        else if (request is { HttpMethod: "POST", Url.AbsolutePath: "/suggestions" })
        {
            var suggestion = await new StreamReader(request.InputStream).ReadToEndAsync();
            var id = Guid.Parse(JsonDocument.Parse(suggestion).RootElement.GetProperty("id").GetString()!).ToString("D");
            var kept = Path.Combine(requestsFolder, id + ".json");
            if (!File.Exists(kept)) await File.WriteAllTextAsync(kept, suggestion);
            body = JsonSerializer.SerializeToUtf8Bytes(new { id });
        }
        else response.StatusCode = 404;
    }
    catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentNullException)
    {
        response.StatusCode = 400;
    }
    response.ContentType = "application/json";
    await response.OutputStream.WriteAsync(body);
    response.Close();
}
