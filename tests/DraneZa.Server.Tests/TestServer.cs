using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DraneZa.GameClient;
using DraneZa.Server;

namespace DraneZa.Server.Tests;

/// <summary>
/// The built server started as its own process, on free ports and in its own data folder.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public int TcpPort { get; }
    public int HttpPort { get; }
    public string Folder { get; }
    public string DataPath => Path.Combine(Folder, "data");
    public HttpClient Http { get; }

    private TestServer(ServerConfig? config)
    {
        Folder = Directory.CreateTempSubdirectory("draneza-test-").FullName;
        TcpPort = FreePort();
        HttpPort = FreePort();
        config?.Save(Path.Combine(Folder, "appsettings.json"));

        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.Environment["DRANEZA_TCP_PORT"] = TcpPort.ToString();
        start.Environment["DRANEZA_HTTP_PORT"] = HttpPort.ToString();
        start.Environment["DRANEZA_DATA_PATH"] = DataPath;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{HttpPort}/") };
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Starts the server and waits until its TCP and HTTP listeners are up.
    /// </summary>
    public static async Task<TestServer> StartAsync(ServerConfig? config = null)
    {
        var server = new TestServer(config);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!(server.Output.Contains("TCP server naslouchá") && server.Output.Contains("HTTP Stats API naslouchá")))
        {
            if (DateTime.UtcNow > deadline || server._process.HasExited)
            {
                server.Dispose();
                throw new TimeoutException("Server did not start:\n" + server.Output);
            }
            await Task.Delay(100);
        }
        return server;
    }

    public Task<GameConnection> ConnectAsync(string clientUuid, string displayName) =>
        GameConnection.ConnectAsync("127.0.0.1", TcpPort, clientUuid, displayName);

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Http.Dispose();
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Waiting for the server's messages in tests.
/// </summary>
public static class GameConnectionExtensions
{
    /// <summary>
    /// Skips messages until one of type T that matches arrives.
    /// </summary>
    public static async Task<T> WaitForAsync<T>(this GameConnection connection, Func<T, bool>? match = null, int timeoutMs = 10000) where T : Message
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        while (true)
        {
            var json = await connection.ReceiveJsonAsync(cts.Token) ?? throw new IOException("Connection closed");
            if (MessageSerializer.Deserialize(Encoding.UTF8.GetBytes(json)) is T message && (match == null || match(message)))
                return message;
        }
    }

    /// <summary>
    /// Skips messages until a game event of the given type arrives.
    /// </summary>
    public static Task<GameEvent> WaitForEventAsync(this GameConnection connection, string eventType, int timeoutMs = 10000) =>
        connection.WaitForAsync<GameEvent>(e => e.EventType == eventType, timeoutMs);
}
