using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

public partial class Program
{
    /// <summary>
    /// Obsluha jednoho TCP klienta: handshake, registrace, zprávy a úklid po odpojení
    /// </summary>
    private static async Task HandleClientAsync(TcpClient tcpClient)
    {
        var endpoint = tcpClient.Client.RemoteEndPoint?.ToString() ?? "unknown";
        ConnectedClient? client = null;

        try
        {
            var stream = tcpClient.GetStream();
            client = await PerformHandshakeAsync(stream, endpoint);
            if (client == null) return;

            _clients[client.ClientUuid] = client;
            _logger.LogInformation("Klient {Uuid} připojen z {Endpoint}", client.ClientUuid, endpoint);

            await ProcessMessagesAsync(stream, client);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Spojení s {Endpoint} ukončeno: {Error}", endpoint, ex.Message);
        }
        finally
        {
            // Hráč zůstává v lobby, aby ho našel Reconnect
            if (client != null)
            {
                // Pokud se hráč mezitím připojil znovu, jeho nové spojení v lobby zůstává
                if (_clients.TryRemove(new KeyValuePair<string, ConnectedClient>(client.ClientUuid, client)))
                    client.Lobby?.UnregisterConnection(client.ClientUuid);
                _logger.LogInformation("Klient {Uuid} odpojen", client.ClientUuid);
            }
            tcpClient.Close();
        }
    }
}
