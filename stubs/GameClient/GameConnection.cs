// Stand-in for the game's phone client, which is not part of this repository: it speaks the server's
// TCP protocol (4-byte big-endian length + JSON frames, RSA key exchange, AES session) with the
// project's own ClientHello, KeyExchange, ClientEncryptionHelper, SessionCrypto and MessageSerializer.
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using DraneZa.Server;

namespace DraneZa.GameClient;

/// <summary>
/// An encrypted connection to the game server, after the handshake.
/// </summary>
public sealed class GameConnection : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly Channel<string> _incoming = Channel.CreateUnbounded<string>();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private SessionCrypto _session = null!;

    private GameConnection(TcpClient tcp)
    {
        _tcp = tcp;
        _stream = tcp.GetStream();
    }

    /// <summary>
    /// Connects and performs the handshake: ClientHello, ServerHello, KeyExchange, encrypted KeyExchangeAck.
    /// </summary>
    public static async Task<GameConnection> ConnectAsync(string host, int port, string clientUuid, string displayName)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port);
        var connection = new GameConnection(tcp);

        await connection.WriteFrameAsync(MessageSerializer.Serialize(new ClientHello { ClientUuid = clientUuid, DisplayName = displayName }));
        var hello = MessageSerializer.Deserialize(await connection.ReadFrameAsync() ?? throw new IOException("Server closed the connection"))
            as ServerHello ?? throw new IOException("Expected ServerHello");

        var (key, iv) = ClientEncryptionHelper.GenerateSessionKey();
        var (encryptedKey, encryptedIv) = ClientEncryptionHelper.EncryptSessionKey(hello.RsaPublicKeyPem, key, iv);
        await connection.WriteFrameAsync(MessageSerializer.Serialize(new KeyExchange { EncryptedSessionKey = encryptedKey, EncryptedIV = encryptedIv }));
        connection._session = new SessionCrypto(key, iv);

        var ack = await connection.ReadFrameAsync() ?? throw new IOException("Server closed the connection");
        if (MessageSerializer.Deserialize(connection._session.Decrypt(ack) ?? throw new IOException("Cannot decrypt KeyExchangeAck")) is not KeyExchangeAck)
            throw new IOException("Expected KeyExchangeAck");

        _ = connection.ReadLoopAsync();
        return connection;
    }

    /// <summary>
    /// Sends one message, encrypted with the session key.
    /// </summary>
    public async Task SendAsync(Message message) => await WriteFrameAsync(_session.Encrypt(MessageSerializer.Serialize(message)));

    /// <summary>
    /// The JSON of the next message from the server, or null once the connection is closed.
    /// </summary>
    public async Task<string?> ReceiveJsonAsync(CancellationToken cancellationToken = default)
    {
        try { return await _incoming.Reader.ReadAsync(cancellationToken); }
        catch (ChannelClosedException) { return null; }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await ReadFrameAsync() is { } frame)
            {
                var plain = _session.Decrypt(frame);
                if (plain != null) await _incoming.Writer.WriteAsync(Encoding.UTF8.GetString(plain));
            }
        }
        catch (Exception) { }
        _incoming.Writer.TryComplete();
    }

    private async Task WriteFrameAsync(byte[] data)
    {
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        await _sendLock.WaitAsync();
        try
        {
            await _stream.WriteAsync(length);
            await _stream.WriteAsync(data);
        }
        finally { _sendLock.Release(); }
    }

    private async Task<byte[]?> ReadFrameAsync()
    {
        var length = new byte[4];
        if (!await ReadExactlyAsync(length)) return null;
        var data = new byte[System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(length)];
        return await ReadExactlyAsync(data) ? data : null;
    }

    private async Task<bool> ReadExactlyAsync(byte[] buffer)
    {
        try { await _stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    public void Dispose() => _tcp.Dispose();
}
