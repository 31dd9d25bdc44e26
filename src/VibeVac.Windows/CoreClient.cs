/*
 * Talks to a separate scan engine executable through a line-based JSON protocol over its standard
 * input and output. CallAsync sends one serialized request per line and reads one reply line,
 * which it unwraps into a result or an exception. The engine is started lazily by GetProcess and
 * reused while it keeps running. When the connection fails, only the process that failed is
 * stopped, and the next call starts a new one. Dispose marks the client as disposed and stops the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VibeVac.Windows;

sealed record ScanResult(
    [property: JsonRequired] string ScanId,
    [property: JsonRequired] ScanNode Root,
    List<CleanupItem> Items,
    long TotalBytes,
    long FreeBytes,
    long ScannedBytes,
    int Skipped,
    long RulesVersion);

sealed record ScanNode(
    string Name,
    string Path,
    long Bytes,
    string Category,
    List<ScanNode>? Children,
    bool Known)
{
    /// <summary>
    /// A node whose Children is null is treated as having no subfolders, so callers never see null.
    /// </summary>
    public IReadOnlyList<ScanNode> Folders => Children ?? [];
}

sealed class CoreClient : IDisposable
{
    /// <summary>
    /// Only one request may be in flight at a time, so each reply line read from the shared output
    /// belongs to the request just written.
    /// </summary>
    readonly SemaphoreSlim requests = new(1);
    /// <summary>
    /// Guards process and disposed, because Invalidate and Dispose can run alongside a call.
    /// </summary>
    readonly object lifecycle = new();
    Process? process;
    bool disposed;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Ok must be present in the reply, otherwise deserialization throws a JsonException.
    /// </summary>
    sealed record Reply<T>([property: JsonRequired] bool Ok, T? Result, string? Error);

    public async Task<T> CallAsync<T>(object request)
    {
        await requests.WaitAsync().ConfigureAwait(false);
        Process? child = null;
        try
        {
            child = GetProcess();
            await child.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, Json)).ConfigureAwait(false);
            await child.StandardInput.FlushAsync().ConfigureAwait(false);
            var line = await child.StandardOutput.ReadLineAsync().ConfigureAwait(false) ?? throw new IOException("The VibeVac scan engine stopped responding.");
            var reply = JsonSerializer.Deserialize<Reply<T>>(line, Json);
            // A reply such as {"ok":true} with no result counts as malformed, and the catch below
            // turns it into a connection failure.
            if (reply is null || reply.Ok && reply.Result is null)
                throw new JsonException("The VibeVac scan engine returned an incomplete response.");
            if (!reply.Ok)
                throw new CoreRequestException(reply.Error ?? "The VibeVac scan engine reported an error.");
            return reply.Result!;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or Win32Exception or JsonException)
        {
            Invalidate(child);
            throw new CoreConnectionException(exception);
        }
        finally { requests.Release(); }
    }

    Process GetProcess()
    {
        lock (lifecycle)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (process is { HasExited: false })
                return process;
            process?.Dispose();
            process = null;
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "vibevac-core.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = AppContext.BaseDirectory
            };
            start.ArgumentList.Add("serve");
            process = Process.Start(start) ?? throw new IOException("Could not start the VibeVac scan engine.");
            // Starts asynchronous reading of the redirected error stream, so the engine's error
            // output is consumed instead of left in the pipe.
            process.BeginErrorReadLine();
            return process;
        }
    }

    void Invalidate(Process? child)
    {
        // The process is stopped only if it is still the current one, so a replacement that has
        // already started is left alone.
        lock (lifecycle) if (child is not null && ReferenceEquals(process, child)) StopProcess();
    }

    void StopProcess()
    {
        if (process is null) return;
        try { if (!process.HasExited) process.Kill(); }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
        finally { process.Dispose(); process = null; }
    }

    public void Dispose()
    {
        lock (lifecycle) { disposed = true; StopProcess(); }
    }
}
sealed class CoreRequestException(string message) : Exception(message);
sealed class CoreConnectionException(Exception cause) : Exception("The scan engine is unavailable.", cause);
