// Stand-in for the game's phone client: connects to the server, does the handshake, sends each JSON line
// typed on stdin as a message and prints every message the server sends as one JSON line.
// Usage: dotnet run --project stubs/GameClient -- HOST PORT CLIENT_UUID DISPLAY_NAME
using System.Text;
using DraneZa.GameClient;
using DraneZa.Server;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: GameClient HOST PORT CLIENT_UUID DISPLAY_NAME");
    return 2;
}

using var connection = await GameConnection.ConnectAsync(args[0], int.Parse(args[1]), args[2], args[3]);
Console.Error.WriteLine($"connected to {args[0]}:{args[1]} as {args[2]}");

var printer = Task.Run(async () =>
{
    while (await connection.ReceiveJsonAsync() is { } json)
        Console.WriteLine(json);
    Console.Error.WriteLine("server closed the connection");
});

while (Console.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    Message? message;
    try { message = MessageSerializer.Deserialize(Encoding.UTF8.GetBytes(line)); }
    catch (Exception) { message = null; }
    if (message == null)
    {
        Console.Error.WriteLine($"refused, not a message: {line}");
        continue;
    }
    await connection.SendAsync(message);
}
await Task.WhenAny(printer, Task.Delay(500));
return 0;
