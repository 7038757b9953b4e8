using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Xunit;

// The stores and the shared Config are process-wide: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TypeEcho.Windows.Tests;

internal static class TestSupport
{
    /// <summary>Points ApplicationData (XDG_CONFIG_HOME on Linux) at a fresh temporary folder before any store is used.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "typeecho-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    public static string ChatReply(string content) =>
        JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } });
}

/// <summary>An HTTP listener on loopback that answers every request with one fixed status and body.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }
    public List<(string Path, string Authorization, string Body)> Requests { get; } = new();

    public LoopbackServer(int status, string reply)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                using (var reader = new StreamReader(context.Request.InputStream))
                    Requests.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"] ?? "", reader.ReadToEnd()));
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
