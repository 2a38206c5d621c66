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
        (TcpPort, HttpPort) = FreePorts();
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
    /// Starts the server and waits until its TCP and HTTP listeners are up;
    /// starts again on other ports when another process took one of them meanwhile.
    /// </summary>
    public static async Task<TestServer> StartAsync(ServerConfig? config = null)
    {
        for (var attempt = 1; ; attempt++)
        {
            var server = new TestServer(config);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!(server.Output.Contains("TCP server naslouchá") && server.Output.Contains("HTTP Stats API naslouchá")))
            {
                var portTaken = server._process.HasExited || server.Output.Contains("Nelze spustit HTTP Stats API");
                if (DateTime.UtcNow > deadline || portTaken)
                {
                    var output = server.Output;
                    server.Dispose();
                    if (portTaken && attempt < 3) break;
                    throw new TimeoutException("Server did not start:\n" + output);
                }
                await Task.Delay(100);
            }
            if (!server._process.HasExited && server.Output.Contains("HTTP Stats API naslouchá")) return server;
        }
    }

    public Task<GameConnection> ConnectAsync(string clientUuid, string displayName) =>
        GameConnection.ConnectAsync("127.0.0.1", TcpPort, clientUuid, displayName);

    /// <summary>
    /// Two different free ports, both held open until both are chosen.
    /// </summary>
    private static (int Tcp, int Http) FreePorts()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        var http = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        http.Start();
        var ports = (((IPEndPoint)tcp.LocalEndpoint).Port, ((IPEndPoint)http.LocalEndpoint).Port);
        tcp.Stop();
        http.Stop();
        return ports;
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
